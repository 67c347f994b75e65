/* The running processes, as the software updater sees them, and closing one: asking its window to
   close, or ending it. */
using System.Collections.Generic;

namespace Services.SoftwareUpdater
{
    public interface IProgramProcesses
    {
        List<ProgramProcess> List();
        /// <summary>Asks the process's main window to close; false when it has none.</summary>
        bool CloseMainWindow(int pid);
        void Kill(int pid);
        bool IsRunning(int pid);
    }

    /// <summary>One running process: its id, name and program file (null when it cannot be read).</summary>
    public class ProgramProcess
    {
        public int Pid { get; set; }
        public string Name { get; set; }
        public string Path { get; set; }
    }
}
