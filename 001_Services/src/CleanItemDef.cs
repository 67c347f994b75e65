/*
 * One kind of junk the clean engine looks for: where it lives (paths with %FOLDER% names and
 * * for any one folder level, an optional file mask and minimum age), which program must be
 * closed for it, whether it is on by default and whether its removal can be undone.
 */
namespace Services
{
    public class CleanItemDef
    {
        public string Id { get; set; }
        public CleanGroup Group { get; set; }
        public string NameKey { get; set; }
        /// <summary>The text key of a warning shown beside the item, null for none.</summary>
        public string WarnKey { get; set; }
        public bool Warn => WarnKey != null;
        /// <summary>Removed files are kept in the Rescue Center so the clean can be undone.</summary>
        public bool Undo { get; set; }
        public bool Default { get; set; }
        private string _setting;
        /// <summary>The saved setting that holds the item's tick.</summary>
        public string Setting { get { return _setting ?? "Clean." + Id; } set { _setting = value; } }
        /// <summary>The tick lives in the scanner's own settings rather than in Setting.</summary>
        public bool ExistingSetting { get; set; }
        public string[] Paths { get; set; }
        public string Mask { get; set; } = "*";
        public int MinAgeHours { get; set; }
        /// <summary>The browser whose data this is, for the browser-open checks.</summary>
        public string BrowserId { get; set; }
        /// <summary>The program shown as the owner of the data, null for Windows itself.</summary>
        public string Owner { get; set; }
        /// <summary>Processes that must not be running while the data is removed.</summary>
        public string[] Processes { get; set; } = new string[0];
    }
}
