/* The scheduled-scan defaults: whether a copy gets the automatic schedule, and how a scheduled
   scan action (the ScheduledAction ints kept in AutoScanAction: RemoveAll 0, CheckOnly 1,
   Notify 2) sits in the new options screen's action list. */
namespace Services.Settings
{
    public static class ScheduleDefaults
    {
        public const int RemoveAll = 0;
        public const int CheckOnly = 1;
        public const int Notify = 2;

        // The action list of the options screen, top to bottom.
        private static readonly int[] ActionList = { RemoveAll, CheckOnly, Notify };

        public static int IndexForAction(int action)
        {
            int index = System.Array.IndexOf(ActionList, action);
            return index < 0 ? 0 : index;
        }

        public static int ActionForIndex(int index)
        {
            return index >= 0 && index < ActionList.Length ? ActionList[index] : RemoveAll;
        }

        /// <summary>
        /// The schedule mode to use: a stored "auto" or "custom" stays; an unpaid copy gets none
        /// (null); a paid copy without a stored mode keeps its own earlier schedule as "custom"
        /// and otherwise gets the recommended "auto".
        /// </summary>
        public static string Decide(string storedMode, bool paidPro, bool hasSchedule)
        {
            if (storedMode == "auto" || storedMode == "custom")
                return storedMode;
            if (!paidPro)
                return null;
            return hasSchedule ? "custom" : "auto";
        }
    }
}
