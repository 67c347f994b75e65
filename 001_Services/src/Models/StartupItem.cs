/*
 * A program that starts with Windows: a value of a Run key or an entry of a Startup folder, with
 * the command it runs, its publisher and whether it is switched on; or a browser's extension.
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
        /// <summary>A browser extension's id; null for Windows entries.</summary>
        public string Id { get; set; }
        /// <summary>The icon file of a browser extension.</summary>
        public string IconPath { get; set; }
        /// <summary>The icon shown for the entry (an ImageSource, set by the view).</summary>
        public object Icon { get; set; }
        public StartupItemStatus Status => IsEnabled ? StartupItemStatus.Enabled : StartupItemStatus.Disabled;
    }

    public enum StartupItemStatus
    {
        Enabled,
        Disabled
    }
}
