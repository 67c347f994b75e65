/*
 * One step of an uninstall run: which program (of how many), its state, and while its leftovers
 * are handled, the leftovers found or the file being removed.
 */
using System;
using System.Collections.Generic;
using Services.Model.Uninstaller;
using Services.Uninstaller;
using Services.Utils;

namespace Services.Interfaces.Uninstaller
{
    public class UninstallAppsProgressUpdatedEventArgs : EventArgs
    {
        public InstalledAppModel App { get; set; }
        public int CurrentApp { get; set; }
        public int TotalApps { get; set; }
        public UninstallAppStatus Status { get; set; }
        /// <summary>True when only the leftovers of an app already gone are handled.</summary>
        public bool CleanOnly { get; set; }
        public string CurrentCleanFile { get; set; }
        public List<FileFix> FileFixes { get; set; }
    }
}
