/* Where the current popup or start came from (the popup source and the scan notification count
   passed on the command line) and the partner marks added to web links. */
namespace Services.Interfaces
{
    public interface IPopupSourceService
    {
        string SourcePopup { get; set; }
        string ScanNotificationCount { get; set; }
        bool IsFreeScan { get; set; }
        bool IsSecondUpdateAvailablePopup { get; set; }
        bool IsIronSource { get; set; }
        bool IsAvanquest { get; set; }
    }
}
