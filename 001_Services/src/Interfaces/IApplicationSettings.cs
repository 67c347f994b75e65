/* The program's stored preferences: schedules, notifications, shredding, ignore lists and ids. */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Services.Definitions;

namespace Services.Interfaces
{
    public interface IApplicationSettings
    {
        bool IsScanSchedulingEnabled { get; set; }
        int AutoScanAction { get; set; }
        DateTime AutoScanStartDate { get; set; }
        int AutoScanDaysInterval { get; set; }
        bool AutoScanWhenIdle { get; set; }
        int AutoScanMissedTaskAction { get; set; }
        string AutoScanTimeHour { get; set; }
        string AutoScanTimeMinute { get; set; }
        string AutoScanTimeAMPM { get; set; }

        bool IsTuneupSchedulingEnabled { get; set; }
        int AutoTuneupAction { get; set; }
        DateTime AutoTuneupStartDate { get; set; }
        int AutoTuneupDaysInterval { get; set; }
        bool AutoTuneupWhenIdle { get; set; }
        int AutoTuneupMissedTaskAction { get; set; }
        string ScheduledTuneupHour { get; set; }
        string ScheduledTuneupMinute { get; set; }
        string ScheduledTuneupAMPM { get; set; }

        bool IsShredSchedulingEnabled { get; set; }
        string SelectedDrive { get; set; }
        int DriveShredOption { get; set; }
        int ShredOperationType { get; set; }
        DateTime AutoShredStartDate { get; set; }
        string SelectedShredHour { get; set; }
        string SelectedShredMinute { get; set; }
        string SelectedShredAMPM { get; set; }
        int AutoShredDaysInterval { get; set; }
        bool AutoShredWhenIdle { get; set; }
        int AutoShredMissedTaskAction { get; set; }

        bool IsSmartScanCleanEnabled { get; set; }
        double SmartScanCleanSize { get; set; }
        string SmartScanCleanUnit { get; set; }
        bool IsSmartScanPopupEnabled { get; set; }

        bool IsSilentBugReportingEnabled { get; set; }
        bool IsRightClickShredderEnabled { get; set; }
        bool IsRightClickUninstallEnabled { get; set; }
        bool IsAutoRunOnStartup { get; set; }
        bool IsAutoUpdateEnabled { get; set; }
        bool EnableScanNotifications { get; set; }
        bool DisableScanNotifications { get; set; }
        bool DisableUpdateNotifications { get; set; }
        bool IsCloseAfterRepair { get; set; }
        bool IsAutoRepairAfterScan { get; set; }
        bool NewServicePopupEnabled { get; set; }
        MonitoringAction MonitoringAction { get; set; }
        bool IsSubscriptionExpiredNotificationEnabled { get; set; }
        bool IsTuneupNotificationEnabled { get; set; }
        bool IsUninsatllAppPopupEnabled { get; set; }
        bool IsUninsatllAppCleanedPopupEnabled { get; set; }
        ShredType FileDeleteOption { get; set; }

        List<string> IgnoredKeys { get; set; }
        List<string> IgnoredRegistryKeys { get; set; }
        List<string> IgnoredRegistryValues { get; set; }

        string CID { get; }
        string UID { get; set; }

        Task<bool> Save();
        Task SaveFreeVersionSettings();
        Task SaveSchedulerSettings();
    }
}
