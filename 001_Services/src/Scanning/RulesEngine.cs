/*
 * The scan rules. Load reads them from the rules file in the product's data folder (a JSON object
 * with FileRules and RegistryRules, as the definitions update writes it) and falls back to the
 * built-in Windows rules when there is no such file or it cannot be read. Only rules marked
 * active are handed to the scanners.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Services.Definitions;
using Services.Interfaces;
using Services.Models;

namespace Services.Scanning
{
    public class RulesEngine : IRulesEngine
    {
        private readonly ILog _logger;
        private readonly string _rulesFile;
        private volatile RuleSet _rules = new RuleSet();

        public class RuleSet
        {
            public List<FileScanRule> FileRules { get; set; } = new List<FileScanRule>();
            public List<RegistryScanRule> RegistryRules { get; set; } = new List<RegistryScanRule>();
        }

        public RulesEngine(ILog logger) : this(logger, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DraleRel", "ScanRules.json"))
        {
        }

        public RulesEngine(ILog logger, string rulesFile)
        {
            _logger = logger;
            _rulesFile = rulesFile;
        }

        public Task Load()
        {
            return Task.Run(() =>
            {
                RuleSet loaded = null;
                try
                {
                    if (File.Exists(_rulesFile))
                        loaded = JsonConvert.DeserializeObject<RuleSet>(File.ReadAllText(_rulesFile));
                }
                catch (Exception ex)
                {
                    _logger?.Error("[Rules] cannot read " + _rulesFile, ex);
                }
                _rules = loaded ?? BuiltIn();
                _logger?.Info($"[Rules] {_rules.FileRules.Count} file rules, {_rules.RegistryRules.Count} registry rules");
            });
        }

        public List<FileScanRule> GetActiveFileRules()
        {
            return (_rules.FileRules ?? new List<FileScanRule>()).Where(r => r.IsActive).ToList();
        }

        public List<RegistryScanRule> GetActiveRegistryRules()
        {
            return (_rules.RegistryRules ?? new List<RegistryScanRule>()).Where(r => r.IsActive).ToList();
        }

        static FileScanRule F(ErrorTypes type, string setting, string folder, string pattern, bool sub, int minAgeHours = 0)
        {
            return new FileScanRule { Category = type, Name = ErrorModel.NameOf(type), Setting = setting, Folder = folder, Pattern = pattern, IncludeSubFolders = sub, MinAgeHours = minAgeHours };
        }

        static RegistryScanRule R(ErrorTypes type, string setting, string key, RegistryCheck check, string valueName = "")
        {
            return new RegistryScanRule { Category = type, Name = ErrorModel.NameOf(type), Setting = setting, Key = key, Check = check, ValueName = valueName };
        }

        /// <summary>The rules a Windows installation is scanned with when no rules file has been downloaded.</summary>
        public static RuleSet BuiltIn()
        {
            const string chrome = @"%LOCALAPPDATA%\Google\Chrome\User Data\*";
            const string edge = @"%LOCALAPPDATA%\Microsoft\Edge\User Data\*";
            const string opera = @"%APPDATA%\Opera Software\Opera Stable";
            const string firefox = @"%LOCALAPPDATA%\Mozilla\Firefox\Profiles\*";
            const string firefoxRoaming = @"%APPDATA%\Mozilla\Firefox\Profiles\*";
            const string cv = @"SOFTWARE\Microsoft\Windows\CurrentVersion";
            return new RuleSet
            {
                FileRules = new List<FileScanRule>
                {
                    F(ErrorTypes.TemporaryFiles, "IsTemporaryFilesEnabled", "%TEMP%", "*", true, 24),
                    F(ErrorTypes.TemporaryFiles, "IsTemporaryFilesEnabled", @"%WINDIR%\Temp", "*", true, 24),
                    F(ErrorTypes.LogFiles, "IsWindowsLogFilesEnabled", @"%WINDIR%\Logs", "*.log;*.etl", true, 24),
                    F(ErrorTypes.LogFiles, "IsWindowsLogFilesEnabled", "%WINDIR%", "*.log", false, 24),
                    F(ErrorTypes.MemoryFiles, "IsMemoryDumpFilesEnabled", @"%WINDIR%\Minidump", "*.dmp", false),
                    F(ErrorTypes.MemoryFiles, "IsMemoryDumpFilesEnabled", "%WINDIR%", "MEMORY.DMP", false),
                    F(ErrorTypes.MemoryFiles, "IsMemoryDumpFilesEnabled", @"%LOCALAPPDATA%\CrashDumps", "*.dmp", false),
                    F(ErrorTypes.ChkDiskFiles, "IsCheckDiskFilesEnabled", @"%SystemDrive%\FOUND.*", "*.chk", false),
                    F(ErrorTypes.ClipboardFiles, "IsClipboardEnabled", @"%LOCALAPPDATA%\Microsoft\Windows\Clipboard", "*", true),
                    F(ErrorTypes.ThumbnailCache, "IsThumbnailCacheEnabled", @"%LOCALAPPDATA%\Microsoft\Windows\Explorer", "thumbcache_*.db;iconcache_*.db", false),
                    F(ErrorTypes.RecentDocs, "IsRecentDocumentsEnabled", @"%APPDATA%\Microsoft\Windows\Recent", "*.lnk", false),
                    F(ErrorTypes.ApplicationJunkFiles, "IsApplicationCacheEnabled", @"%LOCALAPPDATA%\Microsoft\Windows\INetCache", "*", true),
                    F(ErrorTypes.CHRCacheFiles, "IsChromeInternetCacheEnabled", chrome + @"\Cache", "*", true),
                    F(ErrorTypes.CHRCacheFiles, "IsChromeInternetCacheEnabled", chrome + @"\Code Cache", "*", true),
                    F(ErrorTypes.EDGECacheFiles, "IsEdgeInternetCacheEnabled", edge + @"\Cache", "*", true),
                    F(ErrorTypes.EDGECacheFiles, "IsEdgeInternetCacheEnabled", edge + @"\Code Cache", "*", true),
                    F(ErrorTypes.EDGESessionFiles, "IsEdgeSessionDataEnabled", edge + @"\Sessions", "*", false),
                    F(ErrorTypes.FXCacheFiles, "IsFirefoxInternetCacheEnabled", firefox + @"\cache2", "*", true),
                    F(ErrorTypes.FXSavedPasswordFiles, "IsFirefoxSavedPasswordsEnabled", firefoxRoaming, "logins.json;logins-backup.json", false),
                    F(ErrorTypes.OPCacheFiles, "IsOperaInternetCacheEnabled", @"%LOCALAPPDATA%\Opera Software\Opera Stable\Cache", "*", true),
                    F(ErrorTypes.OPSavedPasswordFiles, "IsOperaSavedPasswordsEnabled", opera, "Login Data", false),
                    F(ErrorTypes.IECacheFiles, "IsIETemporaryFilesEnabled", @"%LOCALAPPDATA%\Microsoft\Windows\Temporary Internet Files", "*", true),
                },
                RegistryRules = new List<RegistryScanRule>
                {
                    R(ErrorTypes.Startup, "IsWindowsStartupItemsEnabled", @"HKEY_CURRENT_USER\" + cv + @"\Run", RegistryCheck.ValuesPointToFiles),
                    R(ErrorTypes.Startup, "IsWindowsStartupItemsEnabled", @"HKEY_LOCAL_MACHINE\" + cv + @"\Run", RegistryCheck.ValuesPointToFiles),
                    R(ErrorTypes.AppPath, "IsApplicationPathsEnabled", @"HKEY_LOCAL_MACHINE\" + cv + @"\App Paths", RegistryCheck.SubKeysPointToFiles),
                    R(ErrorTypes.AppPath, "IsApplicationPathsEnabled", @"HKEY_CURRENT_USER\" + cv + @"\App Paths", RegistryCheck.SubKeysPointToFiles),
                    R(ErrorTypes.SharedDll, "IsSharedDllEntriesEnabled", @"HKEY_LOCAL_MACHINE\" + cv + @"\SharedDLLs", RegistryCheck.ValueNamesPointToFiles),
                    R(ErrorTypes.Uninstall, "IsApplicationUninstallEnabled", @"HKEY_CURRENT_USER\" + cv + @"\Uninstall", RegistryCheck.SubKeysPointToPaths, "InstallLocation"),
                    R(ErrorTypes.Uninstall, "IsApplicationUninstallEnabled", @"HKEY_LOCAL_MACHINE\" + cv + @"\Uninstall", RegistryCheck.SubKeysPointToPaths, "InstallLocation"),
                    R(ErrorTypes.OtherMRU, "IsOtherExplorerMRUsEnabled", @"HKEY_CURRENT_USER\Software\Classes\Local Settings\Software\Microsoft\Windows\Shell\MuiCache", RegistryCheck.ValueNamesPointToFiles),
                    R(ErrorTypes.Help, "IsHelpFilesEnabled", @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\HTML Help", RegistryCheck.ValuesPointToFiles),
                    R(ErrorTypes.File, "IsFile_Folder_PathReferencesEnabled", @"HKEY_CURRENT_USER\Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Compatibility Assistant\Store", RegistryCheck.ValueNamesPointToFiles),
                    R(ErrorTypes.FileExtension, "IsFileAssociationsEnabled", @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts", RegistryCheck.EmptySubKeys),
                }
            };
        }
    }
}
