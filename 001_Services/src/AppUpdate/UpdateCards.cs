/*
 * The rules behind the options window's two update cards: the program card from the installed and
 * offered versions, the definitions card from when the definitions were last current or failed.
 */
using System;

namespace Services.AppUpdate
{
    public static class UpdateCards
    {
        public enum ProgramState { Unknown, UpToDate, Available, CheckFailed, Offline }

        public enum DatabaseState { Unknown, Current, Old, CheckFailed, Offline }

        /// <summary>An answer that could not be read is a failed check, not "up to date".</summary>
        public static ProgramState ProgramStateOf(Version current, Version latest, bool validAnswer)
        {
            if (!validAnswer || latest == null || current == null) return ProgramState.CheckFailed;
            return latest.CompareTo(current) > 0 ? ProgramState.Available : ProgramState.UpToDate;
        }

        /// <summary>Only a check that reached the server for both the program and the definitions counts.</summary>
        public static bool CheckSucceeded(ProgramState program, bool databaseChecked)
        {
            return databaseChecked && (program == ProgramState.UpToDate || program == ProgramState.Available);
        }

        /// <summary>Whole days since the definitions were last current; 0 when they never were.</summary>
        public static int DaysOld(DateTime? lastCurrentUtc, DateTime nowUtc)
        {
            if (!lastCurrentUtc.HasValue) return 0;
            return Math.Max(0, (int)(nowUtc - lastCurrentUtc.Value).TotalDays);
        }

        /// <summary>
        /// A failure after the last success shows as failed; otherwise definitions older than the
        /// limit are old. Never current and never failed is not known yet.
        /// </summary>
        public static DatabaseState DatabaseStateOf(DateTime? lastCurrentUtc, DateTime? lastFailureUtc, DateTime nowUtc, TimeSpan maxAge)
        {
            if (lastFailureUtc.HasValue && (!lastCurrentUtc.HasValue || lastFailureUtc.Value > lastCurrentUtc.Value))
                return DatabaseState.CheckFailed;
            if (!lastCurrentUtc.HasValue) return DatabaseState.Unknown;
            return nowUtc - lastCurrentUtc.Value > maxAge ? DatabaseState.Old : DatabaseState.Current;
        }

        public static bool ShowThreatCount(long? count)
        {
            return count.HasValue && count.Value > 0;
        }
    }
}
