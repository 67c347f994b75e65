/*
 * The registry scan options: one switch per kind of registry error. Built with one value for all.
 */
namespace Services.Interfaces.AppScanner
{
    public class RegistryScanSections
    {
        public RegistryScanSections(bool enabled)
        {
            IsCOM_ActiveX_OLE_Enabled = enabled;
            IsApplicationUninstallEnabled = enabled;
            IsFontEnabled = enabled;
            IsSharedDllEntriesEnabled = enabled;
            IsFileAssociationsEnabled = enabled;
            IsTypeLibrariesEnabled = enabled;
            IsOtherExplorerMRUsEnabled = enabled;
            IsSoundAndAudioEnabled = enabled;
            IsWindowsStartupItemsEnabled = enabled;
            IsFile_Folder_PathReferencesEnabled = enabled;
            IsProgramShortcutsEnabled = enabled;
            IsHelpFilesEnabled = enabled;
            IsApplicationPathsEnabled = enabled;
        }

        public bool IsCOM_ActiveX_OLE_Enabled { get; set; }
        public bool IsApplicationUninstallEnabled { get; set; }
        public bool IsFontEnabled { get; set; }
        public bool IsSharedDllEntriesEnabled { get; set; }
        public bool IsFileAssociationsEnabled { get; set; }
        public bool IsTypeLibrariesEnabled { get; set; }
        public bool IsOtherExplorerMRUsEnabled { get; set; }
        public bool IsSoundAndAudioEnabled { get; set; }
        public bool IsWindowsStartupItemsEnabled { get; set; }
        public bool IsFile_Folder_PathReferencesEnabled { get; set; }
        public bool IsProgramShortcutsEnabled { get; set; }
        public bool IsHelpFilesEnabled { get; set; }
        public bool IsApplicationPathsEnabled { get; set; }
    }
}
