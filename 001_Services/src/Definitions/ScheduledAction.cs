/* What a scheduled scan or tune-up does when it runs, and what happens to a scheduled task whose
   time passed while the PC was off; the ints are what the settings keep (AutoScanAction,
   AutoTuneupAction, the *MissedTaskAction values). */
namespace Services.Definitions
{
    public enum ScheduledAction
    {
        RemoveAll = 0,
        CheckOnly = 1,
        Notify = 2
    }

    public enum ScheduledTuneupAction
    {
        RunRepairTuneup = 0,
        NotifyPopup = 1
    }

    public enum ScheduledTaskMissedAction
    {
        RunAtNextLogon = 0,
        SkipWaitForNextScheduledTime = 1
    }
}
