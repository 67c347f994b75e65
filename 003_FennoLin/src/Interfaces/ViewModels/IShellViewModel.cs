/* The shell as the classic view models see it: the tab flags they flip, the window's front and register states, and the two engines. */
namespace FennoLin.Interfaces.ViewModels
{
    public interface IShellViewModel
    {
        bool IsRegisterButtonVisible { get; set; }
        bool IsUpdateTabSelected { get; set; }
        bool IsScanTabSelected { get; set; }
        bool IsSettingsTabSelected { get; set; }
        /// <summary>Set to true to bring the window to the front.</summary>
        bool WindowActivated { get; set; }
        IScanRepairViewModel ScanRepairVM { get; }
        ISettingsViewModel SettingsVM { get; }
    }
}
