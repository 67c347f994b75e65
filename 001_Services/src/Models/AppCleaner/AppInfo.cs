/*
 * An application the app scan knows: its name, the registry setting that remembers whether the user
 * picked it, and the junk-file and registry rules that belong to it.
 */
using System.Collections.Generic;

namespace Services.Models.AppCleaner
{
    public class AppInfo
    {
        public string AppName { get; set; }
        public string RegsitrySettingsKey { get; set; }
        /// <summary>A file or folder whose presence means the application is installed; empty when always scanned.</summary>
        public string DetectPath { get; set; }
        public List<FileScanRule> FileRules { get; set; } = new List<FileScanRule>();
        public List<RegistryScanRule> RegistryRules { get; set; } = new List<RegistryScanRule>();
    }
}
