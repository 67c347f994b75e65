/* IApplicationSettings kept under the product's registry key, one value per setting. Values are
   read when first asked for; a set value is kept until Save, SaveFreeVersionSettings or
   SaveSchedulerSettings writes every changed value. */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Services.Definitions;
using Services.Interfaces;

namespace Services.Settings
{
    public class ApplicationSettings : IApplicationSettings
    {
        private readonly object _sync = new object();
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();
        private readonly HashSet<string> _changed = new HashSet<string>();
        private readonly HashSet<string> _lists = new HashSet<string>();

        private string Get(string name)
        {
            lock (_sync)
            {
                string value;
                if (!_values.TryGetValue(name, out value))
                {
                    value = _lists.Contains(name) ? JoinLines(ProductKey.ReadLines(name)) : ProductKey.Read(name);
                    _values[name] = value;
                }
                return value;
            }
        }

        private void Set(string name, string value)
        {
            lock (_sync)
            {
                if (Get(name) == value)
                    return;
                _values[name] = value;
                _changed.Add(name);
            }
        }

        private static string JoinLines(IEnumerable<string> lines)
        {
            return lines == null ? null : String.Join("\n", lines);
        }

        private bool GetBool(string name, bool fallback) { return ProductKey.ToBool(Get(name), fallback); }
        private void SetBool(string name, bool value) { Set(name, ProductKey.FromBool(value)); }
        private int GetInt(string name, int fallback) { return ProductKey.ToInt(Get(name), fallback); }
        private void SetInt(string name, int value) { Set(name, value.ToString(CultureInfo.InvariantCulture)); }
        private string GetString(string name, string fallback) { return Get(name) ?? fallback; }

        private DateTime GetDate(string name)
        {
            DateTime value;
            return DateTime.TryParse(Get(name), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out value) ? value : DateTime.Today;
        }

        private void SetDate(string name, DateTime value) { Set(name, value.ToString("o", CultureInfo.InvariantCulture)); }

        private List<string> GetList(string name)
        {
            lock (_sync)
                _lists.Add(name);
            var text = Get(name);
            return String.IsNullOrEmpty(text) ? new List<string>() : text.Split('\n').ToList();
        }

        private void SetList(string name, List<string> value)
        {
            lock (_sync)
                _lists.Add(name);
            Set(name, JoinLines((value ?? new List<string>()).Where(v => !String.IsNullOrEmpty(v))) ?? "");
        }

        private T GetEnum<T>(string name, T fallback) where T : struct
        {
            T value;
            var text = Get(name);
            return text != null && Enum.TryParse(text, true, out value) && Enum.IsDefined(typeof(T), value) ? value : fallback;
        }

        public bool IsScanSchedulingEnabled { get { return GetBool("EnableScheduling", false); } set { SetBool("EnableScheduling", value); } }
        public int AutoScanAction { get { return GetInt("AutoScanAction", 0); } set { SetInt("AutoScanAction", value); } }
        public DateTime AutoScanStartDate { get { return GetDate("AutoScanStartDate"); } set { SetDate("AutoScanStartDate", value); } }
        public int AutoScanDaysInterval { get { return GetInt("AutoScanDaysInterval", 7); } set { SetInt("AutoScanDaysInterval", value); } }
        public bool AutoScanWhenIdle { get { return GetBool("AutoScanWhenIdle", false); } set { SetBool("AutoScanWhenIdle", value); } }
        public int AutoScanMissedTaskAction { get { return GetInt("AutoScanMissedTaskAction", 0); } set { SetInt("AutoScanMissedTaskAction", value); } }
        public string AutoScanTimeHour { get { return GetString("AutoScanTimeHour", "12"); } set { Set("AutoScanTimeHour", value); } }
        public string AutoScanTimeMinute { get { return GetString("AutoScanTimeMinute", "0"); } set { Set("AutoScanTimeMinute", value); } }
        public string AutoScanTimeAMPM { get { return GetString("AutoScanTimeAMPM", "PM"); } set { Set("AutoScanTimeAMPM", value); } }

        public bool IsTuneupSchedulingEnabled { get { return GetBool("IsTuneupSchedulingEnabled", false); } set { SetBool("IsTuneupSchedulingEnabled", value); } }
        public int AutoTuneupAction { get { return GetInt("AutoTuneupAction", 0); } set { SetInt("AutoTuneupAction", value); } }
        public DateTime AutoTuneupStartDate { get { return GetDate("AutoTuneupStartDate"); } set { SetDate("AutoTuneupStartDate", value); } }
        public int AutoTuneupDaysInterval { get { return GetInt("AutoTuneupDaysInterval", 7); } set { SetInt("AutoTuneupDaysInterval", value); } }
        public bool AutoTuneupWhenIdle { get { return GetBool("AutoTuneupWhenIdle", false); } set { SetBool("AutoTuneupWhenIdle", value); } }
        public int AutoTuneupMissedTaskAction { get { return GetInt("AutoTuneupMissedTaskAction", 0); } set { SetInt("AutoTuneupMissedTaskAction", value); } }
        public string ScheduledTuneupHour { get { return GetString("ScheduledTuneupHour", "12"); } set { Set("ScheduledTuneupHour", value); } }
        public string ScheduledTuneupMinute { get { return GetString("ScheduledTuneupMinute", "0"); } set { Set("ScheduledTuneupMinute", value); } }
        public string ScheduledTuneupAMPM { get { return GetString("ScheduledTuneupAMPM", "PM"); } set { Set("ScheduledTuneupAMPM", value); } }

        public bool IsShredSchedulingEnabled { get { return GetBool("IsShredSchedulingEnabled", false); } set { SetBool("IsShredSchedulingEnabled", value); } }
        public string SelectedDrive { get { return GetString("SelectedDrive", ""); } set { Set("SelectedDrive", value); } }
        public int DriveShredOption { get { return GetInt("DriveShredOption", (int)ShredType.Overwrite3); } set { SetInt("DriveShredOption", value); } }
        public int ShredOperationType { get { return GetInt("ShredOperationType", 0); } set { SetInt("ShredOperationType", value); } }
        public DateTime AutoShredStartDate { get { return GetDate("AutoShredStartDate"); } set { SetDate("AutoShredStartDate", value); } }
        public string SelectedShredHour { get { return GetString("SelectedShredHour", "12"); } set { Set("SelectedShredHour", value); } }
        public string SelectedShredMinute { get { return GetString("SelectedShredMinute", "0"); } set { Set("SelectedShredMinute", value); } }
        public string SelectedShredAMPM { get { return GetString("SelectedShredAMPM", "PM"); } set { Set("SelectedShredAMPM", value); } }
        public int AutoShredDaysInterval { get { return GetInt("AutoShredDaysInterval", 30); } set { SetInt("AutoShredDaysInterval", value); } }
        public bool AutoShredWhenIdle { get { return GetBool("AutoShredWhenIdle", false); } set { SetBool("AutoShredWhenIdle", value); } }
        public int AutoShredMissedTaskAction { get { return GetInt("AutoShredMissedTaskAction", 0); } set { SetInt("AutoShredMissedTaskAction", value); } }

        public bool IsSmartScanCleanEnabled { get { return GetBool("IsSmartScanCleanEnabled", false); } set { SetBool("IsSmartScanCleanEnabled", value); } }
        public double SmartScanCleanSize
        {
            get { double v; return Double.TryParse(Get("SmartScanCleanSize"), NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 500; }
            set { Set("SmartScanCleanSize", value.ToString("R", CultureInfo.InvariantCulture)); }
        }
        public string SmartScanCleanUnit { get { return GetString("SmartScanCleanUnit", "MB"); } set { Set("SmartScanCleanUnit", value); } }
        public bool IsSmartScanPopupEnabled { get { return GetBool("IsSmartScanPopupEnabled", true); } set { SetBool("IsSmartScanPopupEnabled", value); } }

        public bool IsSilentBugReportingEnabled { get { return GetBool("IsSilentBugReportingEnabled", true); } set { SetBool("IsSilentBugReportingEnabled", value); } }
        public bool IsRightClickShredderEnabled { get { return GetBool("IsRightClickShredderEnabled", false); } set { SetBool("IsRightClickShredderEnabled", value); } }
        public bool IsRightClickUninstallEnabled { get { return GetBool("IsRightClickUninstallEnabled", false); } set { SetBool("IsRightClickUninstallEnabled", value); } }
        public bool IsAutoRunOnStartup { get { return GetBool("IsAutoRunOnStartup", true); } set { SetBool("IsAutoRunOnStartup", value); } }
        public bool IsAutoUpdateEnabled { get { return GetBool("EnableAutoUpdate", false); } set { SetBool("EnableAutoUpdate", value); } }
        public bool EnableScanNotifications { get { return GetBool("EnableScanNotifications", true); } set { SetBool("EnableScanNotifications", value); } }
        public bool DisableScanNotifications { get { return GetBool("DisableScanNotifications", false); } set { SetBool("DisableScanNotifications", value); } }
        public bool DisableUpdateNotifications { get { return GetBool("DisableUpdateNotifications", false); } set { SetBool("DisableUpdateNotifications", value); } }
        public bool IsCloseAfterRepair { get { return GetBool("IsCloseAfterRepair", false); } set { SetBool("IsCloseAfterRepair", value); } }
        public bool IsAutoRepairAfterScan { get { return GetBool("IsAutoRepairAfterScan", false); } set { SetBool("IsAutoRepairAfterScan", value); } }
        public bool NewServicePopupEnabled { get { return GetBool("NewServicePopupEnabled", true); } set { SetBool("NewServicePopupEnabled", value); } }
        public MonitoringAction MonitoringAction
        {
            get { return GetEnum("MonitoringAction", MonitoringAction.ShowIncompleteUninstallNotification); }
            set { Set("MonitoringAction", value.ToString()); }
        }
        public bool IsSubscriptionExpiredNotificationEnabled { get { return GetBool("IsSubscriptionExpiredNotificationEnabled", true); } set { SetBool("IsSubscriptionExpiredNotificationEnabled", value); } }
        public bool IsTuneupNotificationEnabled { get { return GetBool("IsTuneupNotificationEnabled", true); } set { SetBool("IsTuneupNotificationEnabled", value); } }
        public bool IsUninsatllAppPopupEnabled { get { return GetBool("IsUninsatllAppPopupEnabled", true); } set { SetBool("IsUninsatllAppPopupEnabled", value); } }
        public bool IsUninsatllAppCleanedPopupEnabled { get { return GetBool("IsUninsatllAppCleanedPopupEnabled", true); } set { SetBool("IsUninsatllAppCleanedPopupEnabled", value); } }
        public ShredType FileDeleteOption
        {
            get { return (ShredType)GetInt("FileDeleteOption", (int)ShredType.SimpleDeletion); }
            set { SetInt("FileDeleteOption", (int)value); }
        }

        public List<string> IgnoredKeys { get { return GetList("IgnoredKeys"); } set { SetList("IgnoredKeys", value); } }
        public List<string> IgnoredRegistryKeys { get { return GetList("IgnoredRegistryKeys"); } set { SetList("IgnoredRegistryKeys", value); } }
        public List<string> IgnoredRegistryValues { get { return GetList("IgnoredRegistryValues"); } set { SetList("IgnoredRegistryValues", value); } }

        /// <summary>This installation's id: made once, on first read, and stored at once.</summary>
        public string CID
        {
            get
            {
                var cid = Get("CID");
                if (String.IsNullOrEmpty(cid))
                {
                    cid = Guid.NewGuid().ToString();
                    ProductKey.Write("CID", cid);
                    lock (_sync)
                        _values["CID"] = cid;
                }
                return cid;
            }
        }

        public string UID { get { return GetString("UID", ""); } set { Set("UID", value); } }

        public Task<bool> Save()
        {
            return Task.Run(() => WriteChanged());
        }

        public Task SaveFreeVersionSettings()
        {
            return Task.Run(() => WriteChanged());
        }

        public Task SaveSchedulerSettings()
        {
            return Task.Run(() => WriteChanged());
        }

        // Writes every value set since the last write; true once they are stored.
        private bool WriteChanged()
        {
            lock (_sync)
            {
                foreach (var name in _changed.ToList())
                {
                    if (_lists.Contains(name))
                        ProductKey.WriteLines(name, String.IsNullOrEmpty(_values[name]) ? new string[0] : _values[name].Split('\n'));
                    else
                        ProductKey.Write(name, _values[name]);
                    _changed.Remove(name);
                }
                return true;
            }
        }
    }
}
