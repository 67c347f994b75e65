/* One crash Windows logged: its kind ("Blue screen", "Unexpected shutdown", "Explorer restarted", "App stopped responding", "App stopped working"), when (local time) and the program. */
using System;

namespace Services.WindowsRepair
{
    public class CrashRecord
    {
        public string Kind { get; set; }
        public DateTime Time { get; set; }
        public string ExePath { get; set; }
        /// <summary>The program name as the event gives it, for a program whose file is gone.</summary>
        public string AppName { get; set; }
    }
}
