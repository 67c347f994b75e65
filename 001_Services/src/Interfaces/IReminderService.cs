/* The scheduled reminders that start the updater's popups and its automatic update. */
namespace Services.Interfaces
{
    public interface IReminderService
    {
        bool IsFirstRun();
        void EnableAutoUpdate(bool isFirstRun);
        void DisableAutoUpdate();
        void EnableTunupAnalyzeReminder(int delayDays = 0);
        void DisableTunupAnalyzeReminder();
        void SetFreeWeeklyScanReminder(bool enabled);
        void UpdateRemindersByProductRegistrationStatus();
        void DisablePopupReminders();
        void DisableUnregisteredProductReminder();
    }
}
