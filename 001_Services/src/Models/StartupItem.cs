/*
 * A program that starts with Windows: a value of a Run key or an entry of a Startup folder, with
 * the command it runs, its publisher and whether it is switched on.
 */
using Services.Definitions;

namespace Services.Models
{
    public class StartupItem
    {
        public string Name { get; set; }
        /// <summary>The Run key ("HKCU\...\Run") or the Startup folder the entry lives in.</summary>
        public string Path { get; set; }
        /// <summary>The command line of a Run value, or the file in the Startup folder.</summary>
        public string File { get; set; }
        public string Publisher { get; set; }
        public string Details { get; set; }
        public string MD5Hash { get; set; }
        public bool IsEnabled { get; set; }
        public StartupItemTypes Type { get; set; }
    }
}
