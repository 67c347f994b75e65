/*
 * One installed program as its uninstall registry entry describes it (or one store app). Two models
 * are equal when name, version and publisher match, so the service can diff two lists of them.
 */
using System;
using Microsoft.Win32;

namespace Services.Model.Uninstaller
{
    public class InstalledAppModel
    {
        public string Name { get; set; }
        public string Version { get; set; }
        public string Publisher { get; set; }
        /// <summary>Where the program lives: InstallLocation, else the folder of its icon or uninstaller.</summary>
        public string Path { get; set; }
        public string InstallLocation { get; set; }
        public string IconPath { get; set; }
        public DateTime InstallDate { get; set; }
        public DateTime? LastUseTime { get; set; }
        public string Description { get; set; }
        public string Website { get; set; }
        /// <summary>Bytes; 0 when the entry gives no size.</summary>
        public long Size { get; set; }
        public string UninstallString { get; set; }
        /// <summary>The uninstaller executable the uninstall string starts.</summary>
        public string RealUninstallPath { get; set; }
        public UninstallExeInfo UninstallInfo { get; set; }
        public UninstallExeInfo ModifyInfo { get; set; }
        public UninstallExeInfo RepairInfo { get; set; }
        public bool CanModify { get; set; }
        public bool CanRepair { get; set; }
        public bool IsMetroApp { get; set; }
        /// <summary>The uninstall key, "HKEY_LOCAL_MACHINE\...\Uninstall\X", or the store package's full name.</summary>
        public string RegistryKey { get; set; }
        internal RegistryView RegistryView { get; set; }

        public override bool Equals(object obj)
        {
            var other = obj as InstalledAppModel;
            return other != null
                && string.Equals(Name, other.Name, StringComparison.OrdinalIgnoreCase)
                && string.Equals(Version, other.Version, StringComparison.OrdinalIgnoreCase)
                && string.Equals(Publisher, other.Publisher, StringComparison.OrdinalIgnoreCase);
        }

        public override int GetHashCode()
        {
            return StringComparer.OrdinalIgnoreCase.GetHashCode(Name ?? "")
                ^ StringComparer.OrdinalIgnoreCase.GetHashCode(Version ?? "") * 31
                ^ StringComparer.OrdinalIgnoreCase.GetHashCode(Publisher ?? "") * 17;
        }

        public override string ToString()
        {
            return string.IsNullOrEmpty(Version) ? Name : Name + " " + Version;
        }
    }

    /// <summary>An executable and its arguments, as an uninstall, modify or repair command splits.</summary>
    public class UninstallExeInfo
    {
        public string UninstallExePath { get; set; }
        public string UninstallParams { get; set; }

        /// <summary>Splits a command line: a quoted exe, else up to ".exe", else up to the first space.</summary>
        public static UninstallExeInfo Parse(string commandLine)
        {
            if (string.IsNullOrWhiteSpace(commandLine)) return null;
            var s = commandLine.Trim();
            string exe, args;
            if (s.StartsWith("\""))
            {
                int end = s.IndexOf('"', 1);
                exe = end < 0 ? s.Substring(1) : s.Substring(1, end - 1);
                args = end < 0 ? "" : s.Substring(end + 1);
            }
            else
            {
                int ext = s.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
                int cut = ext >= 0 ? ext + 4 : s.IndexOf(' ');
                if (cut < 0 || cut > s.Length) cut = s.Length;
                exe = s.Substring(0, cut);
                args = s.Substring(cut);
            }
            return new UninstallExeInfo { UninstallExePath = exe.Trim(), UninstallParams = args.Trim() };
        }
    }
}
