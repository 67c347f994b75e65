/* One browser the program knows: its names, engine, data folder, process and policy key, and what may be changed in it. */
using System;
using System.IO;

namespace Services.Browsers
{
    public class BrowserDef
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public BrowserEngine Engine { get; set; }
        /// <summary>A mail client (Thunderbird) rather than a browser.</summary>
        public bool Mail { get; set; }
        public bool Portable { get; set; }
        /// <summary>Opera keeps one profile directly in its data folder.</summary>
        public bool OperaLayout { get; set; }
        public bool CanRemove { get; set; }
        public bool CanSwitch { get; set; }
        public string ExtensionsPage { get; set; }
        /// <summary>Name of the browser whose policy key this one uses too.</summary>
        public string SharesSwitchWith { get; set; }
        /// <summary>Data folder below %LOCALAPPDATA% or, when Roaming, below %APPDATA%.</summary>
        public string DataFolder { get; set; }
        public bool Roaming { get; set; }
        public string ProcessName { get; set; }
        /// <summary>Key below HKLM\SOFTWARE\Policies that holds the browser's policies.</summary>
        public string PolicyKey { get; set; }

        /// <summary>Full path of the data folder (User Data, or the folder of profiles for Gecko).</summary>
        public string DataPath => Path.Combine(Environment.GetFolderPath(Roaming
            ? Environment.SpecialFolder.ApplicationData : Environment.SpecialFolder.LocalApplicationData), DataFolder);

        /// <summary>The data folder below the given local and roaming application data folders (the user's own when null).</summary>
        public string DataPathIn(string localAppData, string roamingAppData)
        {
            string root = Roaming ? roamingAppData : localAppData;
            return root == null ? DataPath : Path.Combine(root, DataFolder);
        }
    }
}
