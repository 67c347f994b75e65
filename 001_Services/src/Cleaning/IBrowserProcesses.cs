/*
 * The seam over the operating system's process list for the open-browser handling: the running
 * processes of one browser program, and a polite request to one of them to close.
 */
using System.Collections.Generic;

namespace Services.Cleaning
{
    public interface IBrowserProcesses
    {
        /// <summary>The running processes of the program (name without ".exe") in this user's session.</summary>
        List<BrowserProcess> List(string processName);

        /// <summary>Asks the process to close its windows, as the user would; false when it has none or is gone.</summary>
        bool Close(int id);
    }

    /// <summary>One running browser process: its id, the id of the process that started it, and whether it shows a window.</summary>
    public class BrowserProcess
    {
        public int Id { get; set; }
        public int? ParentId { get; set; }
        public bool HasWindow { get; set; }
    }
}
