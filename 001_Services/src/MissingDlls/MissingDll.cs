/* A program that fails to start because a DLL it needs is missing. */
using System;

namespace Services.MissingDlls
{
    public class MissingDll
    {
        public string Dll { get; set; }
        public string Program { get; set; }
        public string ProgramPath { get; set; }
        public bool Fixable { get; set; }
        /// <summary>How the DLL is put back; the label of that fix (or of the link, when it cannot be fixed here).</summary>
        public DllFixKind Fix { get; set; }
        public string FixLabel { get; set; }
        /// <summary>"logged" when found in the application event log (with how often and when last), else found by checking the program's imports.</summary>
        public string Source { get; set; }
        public int Count { get; set; }
        public DateTime? LastSeen { get; set; }
    }
}
