/* Holds, for the whole run, where the current popup or start came from; each program fills it
   from its start parameters. */
using Services.Interfaces;

namespace Services.Infrastructure
{
    public class PopupSourceService : IPopupSourceService
    {
        public string SourcePopup { get; set; }
        public string ScanNotificationCount { get; set; }
        public bool IsFreeScan { get; set; }
        public bool IsSecondUpdateAvailablePopup { get; set; }
        public bool IsIronSource { get; set; }
        public bool IsAvanquest { get; set; }
    }
}
