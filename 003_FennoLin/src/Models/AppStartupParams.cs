/*
 * Holds the switches CommandLineParser fills from the main program's command line; each Option name
 * is the long switch spelled as the updater, Explorer and a restart send it. A bool option is true when
 * its switch is present, a string or int option takes the value that follows it. Words that are no
 * switch (/startscan, /tuneup, /shred) land in Commands. LeftoverErrors is not a switch: OnStartup
 * fills it from the leftover-errors file.
 */
using System.Collections.Generic;
using CommandLine;

namespace FennoLin.Models
{
    public class AppStartupParams
    {
        [ValueList(typeof(List<string>))]
        public IList<string> Commands { get; set; }

        /// <summary>Where the start came from ("smart-scan", "uninstall", a reminder...).</summary>
        [Option("popup")]
        public string SourcePopup { get; set; }

        [Option("scanonly")]
        public bool ScanOnly { get; set; }

        [Option("scannotificationcount")]
        public int ScanNotificationCount { get; set; }

        [Option("scan-all")]
        public bool ScanAll { get; set; }

        [Option("idle")]
        public bool IdleMode { get; set; }

        [Option("executeupdate")]
        public bool ExecuteUpdate { get; set; }

        [Option("tuneupresult")]
        public bool TuneupResult { get; set; }

        [Option("shredfile")]
        public string FileToShred { get; set; }

        [Option("spywarefolder")]
        public string SpywareFolder { get; set; }

        [Option("uninstallfile")]
        public string UninstallFilePath { get; set; }

        [Option("screen")]
        public string Screen { get; set; }

        [Option("showservices")]
        public bool ShowServices { get; set; }

        [Option("servicename")]
        public string ServiceName { get; set; }

        [Option("leftovererrors")]
        public bool HasLeftoverErrors { get; set; }

        [Option("restartedfrom")]
        public int RestartedFrom { get; set; }

        /// <summary>Partner marks, passed on to the web links through IPopupSourceService.</summary>
        [Option("lorvodor")]
        public bool IsLorvoDor { get; set; }

        [Option("telranix")]
        public bool IsTelranix { get; set; }

        public string LeftoverErrors { get; set; }

        public bool IsStartScan => Has("/startscan");
        public bool IsTuneup => Has("/tuneup");
        public bool IsShred => Has("/shred") || Has("/popupshrd");

        bool Has(string command)
        {
            if (Commands == null) return false;
            foreach (var c in Commands)
                if (string.Equals(c, command, System.StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
    }
}
