/* Facts about the app shared by its parts: the watchdog keys of the scan's sub-categories. */
namespace Services.Shared
{
    public static class AppInfo
    {
        public static ScanKeyNames ScanKeys { get; } = new ScanKeyNames();

        /// <summary>Watchdog keys of the passes that a results category merges with its own key.</summary>
        public class ScanKeyNames
        {
            /// <summary>The installed applications' junk, shown under Junk.</summary>
            public string AppleJunk => "appjunk";
            /// <summary>The spyware scan of the other drives, shown under Spyware.</summary>
            public string SpywareExtras => "spywaredrives";
        }
    }
}
