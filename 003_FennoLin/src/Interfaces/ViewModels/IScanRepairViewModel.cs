/* The classic scan engine as the shell and the update check drive it. */
using System.Collections.Generic;
using Services;
using Services.Models;

namespace FennoLin.Interfaces.ViewModels
{
    public interface IScanRepairViewModel
    {
        bool IsActivated { get; set; }
        bool IsAutoScan { get; set; }
        bool IsAutoClean { get; set; }
        bool IsAutoScanPopup { get; set; }
        bool ShowNewVersionPopupAfterScan { get; set; }
        bool IsScanningCompleted { get; set; }
        string SpywareScanFolder { get; set; }
        bool IsContextMenuSpywareScan { get; set; }
        void SetScanResults(List<FileErrorItem> fileFixes, bool moveToBin, ShredType shredType, bool isUninstaller);
    }
}
