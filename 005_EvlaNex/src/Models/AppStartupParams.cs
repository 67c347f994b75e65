/*
 * Holds the switches CommandLineParser fills from the updater's command line; each Option name is
 * the long switch spelled exactly as written. A bool option is true when its switch is present.
 * The int and string options take the value that follows the switch.
 */
using System;
using CommandLine;

namespace EvlaNex.Models
{
    public class AppStartupParams
    {
        [Option("showexpiredreminder")]
        public bool ShowSubscriptionExpiredReminder { get; set; }
        [Option("showregisterreminder")]
        public bool ShowUnregisteredProductReminder { get; set; }
        [Option("showfreescanreminder")]
        public bool ShowFreeScanReminder { get; set; }
        [Option("showfreeweeklyscanreminder")]
        public bool ShowFreeWeeklyScanReminder { get; set; }
        [Option("showfreescanresultsreminder")]
        public bool ShowFreeScanResultsReminder { get; set; }
        [Option("autoupdate")]
        public bool AutoUpdateOption { get; set; }
        [Option("autoscanreminder")]
        public bool AutoScanReminderOption { get; set; }
        [Option("autotuneupreminder")]
        public bool AutoTuneupReminderOption { get; set; }
        [Option("appuninstalled")]
        public bool AppUninstalledPopup { get; set; }
        [Option("appuninstalledcleaned")]
        public bool AppUninstalledCleanedPopup { get; set; }
        
        /// <summary>
        /// UninstalledApp, UninstalledAppLeftovers and UninstalledAppRegistry are the names
        /// AppUninstalledCleanedPopupViewModel reads from App.APP_PARAMS for its texts. The
        /// switches are spelled "uninstsalledapp" and "uninstsalledappleftovers" as they stand.
        /// </summary>
        [Option("uninstsalledapp")]
        public string UninstalledApp { get; set; }
        /// <summary>
        /// The value must parse as an int. The option is not marked required, so when it is absent
        /// the count stays 0.
        /// </summary>
        [Option("uninstsalledappleftovers")]
        public int UninstalledAppLeftovers { get; set; }
        
        [Option("uninstalledappregistry")]
        public int UninstalledAppRegistry { get; set; }
        
        /// <summary>Current offer to show in the offer popup</summary>
        [Option("discount")]
        public string Discount { get; set; }

        /// <summary>Half off win back message instead of the offer</summary>
        [Option("winback")]
        public bool WinBack { get; set; }

        /// <summary>SmartScan result popup</summary>
        [Option("smartscan")]
        public bool SmartScanResult { get; set; }

        /// <summary>Disk junk found, formatted size for the popup</summary>
        [Option("smjunk")]
        public string SmartJunk { get; set; }

        /// <summary>Trackers found, plain number for the popup</summary>
        [Option("smtrackers")]
        public string SmartTrackers { get; set; }

        [Option("serviceinstalled")]
        public bool ShowNewServicesPopup { get; set; }

        /// <summary>
        /// Services info
        /// </summary>
        [Option("services")]
        public string NewServices { get; set; }

        [Option("analyzetuneup")]
        public bool AutoTunupeAnalyze { get; set; }

        [Option("belvarexupdate")]
        public bool BelvarexUpdate { get; set; }

        [Option("fouroffers")]
        public bool FourOffers { get; set; }

        [Option("autodriveshredreminder")]
        public bool AutoDriveShredReminderOption { get; set; }
        [Option("secondpopupshow")]
        public bool IsSecondUpdateAvailablePopup { get; set; }
        [Option("onetimeoffer")]
        public bool OneTimeOfferPopup { get; set; }
        [Option("blackfriday")]
        public bool BlackFridayPopup { get; set; }
        [Option("summer")]
        public bool SummerPopup { get; set; }
        [Option("spring")]
        public bool SpringPopup { get; set; }
        [Option("newyear")]
        public bool NewYearPopup { get; set; }
        [Option("showsixweekspopup")]
        public bool ShowSixWeeksPopup { get; set; }
        [Option("showshreddingpopup")]
        public bool ShowShreddingPopup { get; set; }

        /// <summary>
        /// Has no Option attribute, so the parser never sets it and it stays 0 unless code assigns
        /// it.
        /// </summary>
        public int  Fragments { get; set; }
    }
}
