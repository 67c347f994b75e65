/*
 * Declares the bindable surface of a system tools screen: scan results with report commands,
 * running processes and modules with counts, hosts file location and content with line-editing
 * commands, a path and a service name for removal, a homepage string, and scan option flags. The
 * get-only properties are auto-properties with no initializer and no constructor in this class, so
 * they read as null, or 0 for the counts. The settable ones are plain auto-properties, so
 * assigning them from code raises no PropertyChanged even though the class derives from
 * BindableBase.
 */
namespace FennoLin.ViewModels
{
    #region Namespace Imports
    using FennoLin.Interfaces.ViewModels;
    using Prism.Mvvm;
    using System.Collections.Generic;
    using System.Windows.Input;
    using Prism.Commands;
    #endregion

    internal class AdvancedSystemToolsViewModel : BindableBase, IAdvancedSystemToolsViewModel
    {
        /// <summary>
        /// Items are typed as object, so the view binds to whatever item type is supplied.
        /// </summary>
        public IEnumerable<object> ScanResults { get; }
        public object SelectedScanResult { get; set; }
        public ICommand RerunScanCmd { get; }
        public ICommand FixSelectedScanItemsCmd { get; }
        public ICommand SaveScanReportCmd { get; }
        public ICommand SendReportToCustomerSupportCmd { get; }
        public ICommand ShowMoreInfoAboutSelectedItemCmd { get; }

        public IEnumerable<object> Processes { get; }
        public object SelectedProcess { get; set; }
        /// <summary>
        /// ProcessCount and ModulesCount are stored separately and are not computed from Processes
        /// or Modules here.
        /// </summary>
        public int ProcessCount { get; }
        public IEnumerable<object> Modules { get; }
        public int ModulesCount { get; }
        public ICommand ProcessManagerKillSelectedProcessCmd { get; }
        public ICommand ProcessManagerRefreshCmd { get; }
        public ICommand ProcessManagerRunCmd { get; }
        public ICommand ProcessManagerSaveListCmd { get; }
        public string HostsFileLocation { get; }
        public ICollection<string> HostsFileContent { get; }
        public ICommand HostManagerDeleteSelectedLinesCmd { get; }
        public ICommand HostManagerToggleSelectedLinesCmd { get; }
        public ICommand HostManagerSelectAllLinesCmd { get; }
        public ICommand HostManagerSendToNotepadCmd { get; }

        public string PathToRemove { get; set; }
        public ICommand SelectFileToRemoveCmd { get; }
        public ICommand ScheduleFileForRemovalCmd { get; }

        public string InternetExplorerHomepage { get; set; }

        public string ServiceToRemoveName { get; set; }
        public ICommand RemoveServiceCmd { get; }

        /// <summary>
        /// These four flags can be written by two-way bindings; nothing in this class reads them.
        /// </summary>
        public bool IsMarkEverythingForRemovalAfterScanEnabled { get; set; }
        public bool IncludeListOfProcessesInScan { get; set; }
        public bool IsConfirmIndividualRemovalEnabled { get; set; }
        public bool IsHideMicrosoftServicesinReportEnabled { get; set; }
    }
}
