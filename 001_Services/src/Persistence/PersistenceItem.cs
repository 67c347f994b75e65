/* One way a program makes itself start again: a Run value, a scheduled task, a service, a Startup-folder file. */
using System.Collections.Generic;
using Services.TrustRating;

namespace Services.Persistence
{
    public class PersistenceItem
    {
        public string Name { get; set; }
        /// <summary>"run key", "task", "service", "startup folder", ...</summary>
        public string Category { get; set; }
        public string Command { get; set; }
        public string Note { get; set; }
        /// <summary>Where the entry lives: a registry key ("HKLM\..."), a task path, a service name or a file.</summary>
        public string Location { get; set; }
        public TrustLevel Trust { get; set; }
        /// <summary>The program the entry starts, when a full path can be read from its command.</summary>
        public string File { get; set; }
        /// <summary>What stands out about the entry ("Runs from a temporary folder", "Broken entry: ..."), in English.</summary>
        public List<string> Flags { get; set; } = new List<string>();

        /// <summary>The entry belongs to the whole machine, so changing it needs administrator rights.</summary>
        public bool MachineWide => Location != null && (Location.StartsWith("HKLM", System.StringComparison.OrdinalIgnoreCase)
            || Category == "service" || Category == "task");
    }
}
