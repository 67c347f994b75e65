/* The classic settings engine as the shell, the scan engine and the ignore actions use it. */
using System.Windows;
using System.Windows.Input;

namespace FennoLin.Interfaces.ViewModels
{
    public interface ISettingsViewModel
    {
        bool IsActivated { get; set; }
        bool UpdateSelected { get; set; }
        ICommand RefreshScanStatsCmd { get; }
        Visibility SaveVisibilityState { get; set; }
        FennoLin.ViewModels.AppUpdate.AppUpdateMainViewModel Update { get; }
        void AddToIgnoreList(string type, string path, bool neverUpdate = true, string skipVersion = null, string programId = null);
        void UpdateScanResults();
    }
}
