/* The crashes of one program, or of one kind for Windows itself, with the fix the crash list offers for them. */
using System.Collections.Generic;
using System.Linq;
using Services.Localization;

namespace Services.WindowsRepair
{
    public class CrashGroup
    {
        public string Name { get; set; }
        public string ExePath { get; set; }
        public CrashFix Fix { get; set; }
        /// <summary>Newest first.</summary>
        public List<CrashRecord> Crashes { get; set; } = new List<CrashRecord>();

        public CrashRecord Newest => Crashes.FirstOrDefault();

        /// <summary>The row button's text; null when there is nothing to press.</summary>
        public string Button
        {
            get
            {
                switch (Fix)
                {
                    case CrashFix.TryRepair: return Loc.T("Tuneup.Repair.Crash.Button.Drivers");
                    case CrashFix.AllClear: return Loc.T("Tuneup.Repair.Crash.Button.Windows");
                    case CrashFix.RepairApp: return Loc.T("Tuneup.Repair.Crash.Button.App");
                    default: return null;
                }
            }
        }
    }
}
