/* The environment variables, the user's and the machine's, by name. */
using System.Collections.Generic;

namespace Services.Models.AdvancedTools.HardwareMonitor
{
    public class EnvironmentVariable
    {
        public Dictionary<string, string> UserVariables { get; set; }
        public Dictionary<string, string> SystemVariables { get; set; }
    }
}
