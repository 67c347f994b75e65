/*
 * The Windows Explorer junk options: shortcuts and recent-document lists. Built with one value for all.
 */
namespace Services.Interfaces.AppScanner
{
    public class WindowsExplorerScanOptions
    {
        public WindowsExplorerScanOptions(bool enabled)
        {
            IsDesktopShortcutsEnabled = enabled;
            IsStartMenuShortcutsEnabled = enabled;
            IsRecentDocumentsEnabled = enabled;
        }

        public bool IsDesktopShortcutsEnabled { get; set; }
        public bool IsStartMenuShortcutsEnabled { get; set; }
        public bool IsRecentDocumentsEnabled { get; set; }
    }
}
