/*
 * Defines the rows and tabs of the updates screen: one row type for installed programs, one for
 * Windows updates and one for tab headers. The program row holds an update's data plus display
 * state set during an update run. Its setters raise change notices for the computed properties
 * that depend on them, such as ShowResult when Result changes. Automation ids are built from
 * stable ids and fall back to names.
 */
using Services.Models;
using Services.SoftwareUpdater;
using System.Windows.Input;
using Prism.Mvvm;
using Services.Localization;

namespace FennoLin.ViewModels.NewUi.Screens
{
    public class SoftwareUpdateRow : BindableBase
    {
        /// <summary>
        /// These strings are the values Tab takes, and new rows start on the outdated tab.
        /// </summary>
        public const string TabOutdated = "outdated";
        public const string TabUpToDate = "uptodate";
        public const string TabSkipped = "skipped";

        private string _note;
        private string _result;
        private string _message;
        private bool _needsClose;
        private string _downloadUrl;
        private bool _done;

        public Services.Models.SoftwareUpdate Data { get; set; }
        public string Name { get; set; }
        public string Detail { get; set; }
        public string Installed { get; set; }
        public string Latest { get; set; }
        public string VersionOld { get; set; }
        public string VersionNew { get; set; }
        public bool HasVersionOld { get { return !string.IsNullOrEmpty(VersionOld); } }
        /// <summary>
        /// The arrow needs both versions, so an old version with no new one shows without it.
        /// </summary>
        public bool HasArrow { get { return HasVersionOld && !string.IsNullOrEmpty(VersionNew); } }
        /// <summary>The full explanation, only when the "new" is a plain word rather than a number.</summary>
        public string VersionTip { get { return IsUnknownVersion ? Loc.T("Scan.SwUpd.UnknownVersion.Note") : null; } }
        public bool ShowResult { get { return !string.IsNullOrEmpty(Result); } }
        /// <summary>
        /// Falls back to Name when Data is null or its Id is empty, e.g. no Id and Name "Editor"
        /// gives SwUpd_row_Editor.
        /// </summary>
        public string AutomationId { get { return "SwUpd_row_" + (string.IsNullOrEmpty(Data?.Id) ? Name : Data.Id); } }
        public bool IsUnknownVersion { get; set; }
        public bool CanUpdate { get; set; }
        /// <summary>
        /// Once a row is done its checkbox hides even if it could update; the IsDone setter raises
        /// this property.
        /// </summary>
        public bool ShowCheckbox { get { return CanUpdate && !IsDone; } }
        private string _tab = TabOutdated;
        public string Tab { get { return _tab; } set { SetProperty(ref _tab, value); } }   /* the tab this row shows under */
        public string ImportanceText { get; set; }
        public string ImportanceKind { get; set; } = "";
        private bool _isChecked;
        public bool IsChecked { get { return _isChecked; } set { SetProperty(ref _isChecked, value); } }
        public string Note { get { return _note; } set { SetProperty(ref _note, value); } }
        /// <summary>
        /// LatestOrResult and ShowResult are computed from Result, so they are raised here or bound
        /// views would keep the old text.
        /// </summary>
        public string Result { get { return _result; } set { SetProperty(ref _result, value); OnPropertyChanged("LatestOrResult"); OnPropertyChanged("ShowResult"); } }
        /// <summary>
        /// The ?? operator skips only null, so an empty Result still replaces Latest while
        /// ShowResult stays false.
        /// </summary>
        public string LatestOrResult { get { return Result ?? Latest; } }
        private string _resultKind = "";
        public string ResultKind { get { return _resultKind; } set { SetProperty(ref _resultKind, value); } }
        public string Message { get { return _message; } set { SetProperty(ref _message, value); } }
        public bool NeedsClose { get { return _needsClose; } set { SetProperty(ref _needsClose, value); } }
        public string DownloadUrl { get { return _downloadUrl; } set { SetProperty(ref _downloadUrl, value); OnPropertyChanged("HasDownload"); } }
        public bool HasDownload { get { return !string.IsNullOrEmpty(DownloadUrl); } }
        public bool IsDone { get { return _done; } set { SetProperty(ref _done, value); OnPropertyChanged("ShowCheckbox"); OnPropertyChanged("ShowIgnore"); } }
        public bool IsSelfUpdating { get; set; }
        public string SelfButton { get; set; }
        public bool HasSelfButton { get { return !string.IsNullOrEmpty(SelfButton); } }
        /// <summary>
        /// Uses the self-update key when Data has one, otherwise the row name.
        /// </summary>
        public string SelfButtonAutomationId { get { return "SwUpd_self_" + (Data?.SelfUpdate?.Key ?? Name); } }
        private bool _isIgnored;
        public bool IsIgnored { get { return _isIgnored; } set { SetProperty(ref _isIgnored, value); OnPropertyChanged("ShowIgnore"); } }
        public bool ShowIgnore { get { return CanUpdate && !IsIgnored && !IsDone; } }
        public string StopIgnoringAutomationId { get { return "SwUpd_stopIgnoring_" + (string.IsNullOrEmpty(Data?.Id) ? Name : Data.Id); } }
    }

    public class WindowsUpdateRow
    {
        public Services.SoftwareUpdater.WindowsUpdateItem Data { get; set; }
        public string Title { get; set; }
        public string Kb { get; set; }
        public bool IsSecurity { get; set; }
        public string ImportanceText { get; set; }
        public string ImportanceKind { get; set; } = "";
        public string Latest { get; set; }
        /// <summary>
        /// Prefers the KB id, then the update id, then the title; only null moves on to the next
        /// one, so an empty Kb is used as is.
        /// </summary>
        public string AutomationId { get { return "SwUpd_win_" + (Kb ?? Data?.UpdateId ?? Title); } }
    }

    public class SoftwareUpdatesTab : BindableBase
    {
        public string Key { get; set; }
        public string Name { get; set; }
        private string _count;
        /// <summary>
        /// Count is text, so the caller formats the number.
        /// </summary>
        public string Count { get { return _count; } set { SetProperty(ref _count, value); } }
        private bool _active;
        public bool IsActive { get { return _active; } set { SetProperty(ref _active, value); } }
        public string AutomationId { get { return "SwUpd_tab_" + Key; } }
    }
}
