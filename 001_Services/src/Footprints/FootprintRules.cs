/* The built-in footprint rules: adware and search hijackers whose leftovers outlive their uninstaller. */
using System.Collections.Generic;

namespace Services.Footprints
{
    public static class FootprintRules
    {
        public static List<FootprintRule> All => new List<FootprintRule>
        {
            new FootprintRule { ThreatName = "Conduit Search Protect", Folders = { "Conduit", "SearchProtect" },
                RegistryKeys = { @"HKEY_CURRENT_USER\Software\Conduit", @"HKEY_LOCAL_MACHINE\SOFTWARE\Conduit", @"HKEY_CURRENT_USER\Software\SearchProtect" },
                Startup = { "SearchProtect", "cltmng" } },
            new FootprintRule { ThreatName = "MyWebSearch", Folders = { "MyWebSearch" },
                RegistryKeys = { @"HKEY_CURRENT_USER\Software\MyWebSearch", @"HKEY_LOCAL_MACHINE\SOFTWARE\MyWebSearch" },
                Startup = { "MyWebSearch", "mwsoemon" } },
            new FootprintRule { ThreatName = "Babylon Toolbar", Folders = { "BabylonToolbar", "Babylon" },
                RegistryKeys = { @"HKEY_CURRENT_USER\Software\BabylonToolbar", @"HKEY_LOCAL_MACHINE\SOFTWARE\BabylonToolbar" },
                Startup = { "BabylonToolbar" } },
            new FootprintRule { ThreatName = "Wajam", Folders = { "Wajam", "WajWebEnhance" },
                RegistryKeys = { @"HKEY_CURRENT_USER\Software\Wajam", @"HKEY_LOCAL_MACHINE\SOFTWARE\Wajam" },
                Startup = { "Wajam" } },
            new FootprintRule { ThreatName = "Delta Search", Folders = { "Delta", "DeltaTB" },
                RegistryKeys = { @"HKEY_CURRENT_USER\Software\Delta", @"HKEY_LOCAL_MACHINE\SOFTWARE\Delta" },
                Startup = { "DeltaTB" } },
        };
    }
}
