/*
 * The scan results grouped for display and repair: one ErrorModel per error type, holding the
 * result rows (IErrorItem) built from that type's fixes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Services.AppScanner;
using Services.Definitions;
using Services.Interfaces;
using Services.Interfaces.Antispyware;
using Services.Utils;

namespace Services.Models
{
    public class ErrorModel
    {
        static readonly Dictionary<ErrorTypes, string> Names = new Dictionary<ErrorTypes, string>
        {
            { ErrorTypes.MissingLib, "Missing Libraries" }, { ErrorTypes.InvalidLib, "Type Libraries" },
            { ErrorTypes.ProgID, "COM/ActiveX Entries" }, { ErrorTypes.Interface, "COM/ActiveX Entries" },
            { ErrorTypes.InprocServer, "COM/ActiveX Entries" }, { ErrorTypes.LocalServer, "COM/ActiveX Entries" },
            { ErrorTypes.ProxyStub, "COM/ActiveX Entries" }, { ErrorTypes.AppID, "COM/ActiveX Entries" },
            { ErrorTypes.Control, "COM/ActiveX Entries" }, { ErrorTypes.ActiveXOther, "COM/ActiveX Entries" },
            { ErrorTypes.Font, "Font Entries" }, { ErrorTypes.Uninstall, "Uninstall Entries" },
            { ErrorTypes.SharedDll, "Shared DLLs" }, { ErrorTypes.AppPath, "Application Paths" },
            { ErrorTypes.SoundEvent, "Sound Events" }, { ErrorTypes.Help, "Help Files" },
            { ErrorTypes.Startup, "Startup Items" }, { ErrorTypes.File, "File/Folder References" },
            { ErrorTypes.EmptyKey, "Empty Keys" }, { ErrorTypes.FileExtension, "File Associations" },
            { ErrorTypes.Shortcut, "Program Shortcuts" }, { ErrorTypes.DesktopShortcut, "Desktop Shortcuts" },
            { ErrorTypes.StartMenuShortcut, "Start Menu Shortcuts" }, { ErrorTypes.RecycleBinFiles, "Recycle Bin" },
            { ErrorTypes.TemporaryFiles, "Temporary Files" }, { ErrorTypes.LogFiles, "Windows Log Files" },
            { ErrorTypes.MemoryFiles, "Memory Dumps" }, { ErrorTypes.ChkDiskFiles, "Check Disk Files" },
            { ErrorTypes.ClipboardFiles, "Clipboard" }, { ErrorTypes.OtherMRU, "Explorer MRUs" },
            { ErrorTypes.ThumbnailCache, "Thumbnail Cache" }, { ErrorTypes.RecentDocs, "Recent Documents" },
            { ErrorTypes.Spyware, "Spyware" }, { ErrorTypes.FileSpyware, "Spyware" },
            { ErrorTypes.ApplicationJunkFiles, "Application Junk Files" }, { ErrorTypes.ApplicationRecentFiles, "Application Recent Files" },
            { ErrorTypes.CustomFolders, "Custom Locations" }, { ErrorTypes.LeftoverFile, "Leftover File" },
            { ErrorTypes.MissingUninstallerFile, "Missing Uninstallers" },
        };

        public string Category { get; set; }
        public FixTypes FixType { get; set; }
        public ErrorTypes MachineErrorType { get; set; }
        public List<IErrorItem> Items { get; set; } = new List<IErrorItem>();

        /// <summary>The display name of an error type; types with no fixed name are spelled out from their identifier.</summary>
        public static string NameOf(ErrorTypes type)
        {
            string name;
            if (Names.TryGetValue(type, out name)) return name;
            var id = type.ToString();
            if (id.Contains("COOKIE")) return "Tracking Cookies";
            if (id.Contains("_")) id = string.Join(" ", id.Split('_').Select(w => w.Length == 0 ? w : w.Substring(0, 1) + w.Substring(1).ToLowerInvariant()));
            return Regex.Replace(id, "(?<=[a-z])(?=[A-Z])", " ");
        }

        /// <summary>The group a junk or cookie type is listed under: its browser, Windows, the applications or custom locations.</summary>
        public static string RootCategoryOf(ErrorTypes type)
        {
            var id = type.ToString();
            switch (type)
            {
                case ErrorTypes.LeftoverFile: case ErrorTypes.ApplicationJunkFiles:
                case ErrorTypes.ApplicationRecentFiles: case ErrorTypes.MissingUninstallerFile:
                    return "Applications";
                case ErrorTypes.CustomFolders:
                    return "Custom Locations";
                case ErrorTypes.DesktopShortcut: case ErrorTypes.StartMenuShortcut: case ErrorTypes.RecentDocs:
                case ErrorTypes.ThumbnailCache: case ErrorTypes.OtherMRU:
                    return "Windows Explorer";
            }
            if (id.StartsWith("CHR") || id.StartsWith("CHROME") || id.StartsWith("Chrome")) return "Google Chrome";
            if (id.StartsWith("FX") || id.StartsWith("FIREFOX") || id.StartsWith("Firefox")) return "Mozilla Firefox";
            if (id.StartsWith("OP")) return "Opera";
            if (id.StartsWith("EDGE") || id.StartsWith("MicrosoftEdge")) return "Microsoft Edge";
            if (id.StartsWith("IE") || id.StartsWith("INTERNET_EXPLORER")) return "Internet Explorer";
            return "Windows";
        }

        /// <summary>Every error type with its display name, in declaration order.</summary>
        public static List<KeyValuePair<ErrorTypes, string>> PopulateErrorTypes()
        {
            return System.Enum.GetValues(typeof(ErrorTypes)).Cast<ErrorTypes>()
                .Select(t => new KeyValuePair<ErrorTypes, string>(t, NameOf(t))).ToList();
        }

        /// <summary>
        /// Groups fixes by error type, in the order each type first appears, and turns each fix into
        /// its result row. Fixes of an unknown kind are left out.
        /// </summary>
        public static IEnumerable<ErrorModel> Create(List<IFix> fixes)
        {
            var models = new List<ErrorModel>();
            foreach (var group in (fixes ?? new List<IFix>()).Where(f => f != null).GroupBy(f => f.ErrorType))
            {
                var first = group.First();
                var model = new ErrorModel { MachineErrorType = group.Key, FixType = first.FixType };
                foreach (var fix in group)
                {
                    var item = ItemOf(fix);
                    if (item != null) model.Items.Add(item);
                }
                model.Category = model.Items.Select(i => i.Category).FirstOrDefault(c => !string.IsNullOrEmpty(c)) ?? NameOf(group.Key);
                models.Add(model);
            }
            return models;
        }

        static IErrorItem ItemOf(IFix fix)
        {
            var file = fix as FileFix;
            if (file != null)
            {
                var item = new FileErrorItem
                {
                    ErrorId = (int)file.ErrorType,
                    Category = string.IsNullOrEmpty(file.Category) ? NameOf(file.ErrorType) : file.Category,
                    RootCategory = file.RootCategory,
                    Issue = string.IsNullOrEmpty(file.Category) ? NameOf(file.ErrorType) : file.Category,
                    Description = file.ErrDescription,
                    FileName = file.FileName,
                    FolderName = file.FolderName,
                    Files = file.nFilesNumber.ToString(),
                    FileCount = file.nFilesNumber,
                    TotalSize = file.nFileSize,
                    IncludeSubFolders = file.IncludeSubFolders,
                    ShouldFix = true,
                };
                item.Paths.AddRange(file.Paths);
                return item;
            }
            var reg = fix as RegistryFix;
            if (reg != null)
            {
                return new RegistryErrorItem
                {
                    Key = reg.Key,
                    Value = reg.ValueName ?? "",
                    Category = string.IsNullOrEmpty(reg.Category) ? NameOf(reg.ErrorType) : reg.Category,
                    RootCategory = "Registry",
                    Issue = NameOf(reg.ErrorType),
                    Description = reg.Description,
                    ShouldFix = true,
                };
            }
            var spy = fix as FileSpywareFix;
            if (spy != null)
                return new FileSpywareErrorItem(spy.FileSpyware);
            return null;
        }
    }
}
