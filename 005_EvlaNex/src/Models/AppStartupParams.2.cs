/*
 * Receives the program's command-line switches through the CommandLine library's Option
 * attributes, one long switch name per property. Bool properties become true when their switch is
 * present and stay false otherwise; string and int properties take the value that follows the
 * switch. Switch names differ from property names, so match on the Option string.
 */
using FennoLin.ViewModels.AppUpdate;
using Services;
using CommandLine;
using Services.Definitions;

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
        [Option("autodriveshredreminder")]
        public bool AutoDriveShredReminderOption { get; set; }
        [Option("secondpopupshow")]
        public bool IsSecondUpdateAvailablePopup { get; set; }
        [Option("appuninstalled")]
        public bool AppUninstalledPopup { get; set; }
        [Option("appuninstalledcleaned")]
        public bool AppUninstalledCleanedPopup { get; set; }
        /// <summary>
        /// These switch names are spelled uninstsalledapp and uninstsalledappleftovers in the
        /// attribute, and the command line must use that exact spelling to set them.
        /// </summary>
        [Option("uninstsalledapp")]
        public string UninstalledApp { get; set; }
        /// <summary>
        /// Int options stay 0 when their switch is absent.
        /// </summary>
        [Option("uninstsalledappleftovers")]
        public int UninstalledAppLeftovers { get; set; }
        [Option("uninstalledappregistry")]
        public int UninstalledAppRegistry { get; set; }
        [Option("onetimeoffer")]
        public bool OneTimeOfferPopup { get; set; }
        /// <summary>
        /// String options such as this one stay null when their switch is absent; no format is
        /// checked here.
        /// </summary>
        [Option("discount")]
        public string Discount { get; set; }
        [Option("smartscan")]
        public bool SmartScanResult { get; set; }
        [Option("smjunk")]
        public string SmartJunk { get; set; }
        [Option("smtrackers")]
        public string SmartTrackers { get; set; }
        [Option("serviceinstalled")]
        public bool ShowNewServicesPopup { get; set; }
        [Option("services")]
        public string NewServices { get; set; }
        [Option("analyzetuneup")]
        public bool AutoTunupeAnalyze { get; set; }
        [Option("belvarexupdate")]
        public bool BelvarexUpdate { get; set; }
        [Option("blackfriday")]
        public bool BlackFridayPopup { get; set; }
        [Option("summer")]
        public bool SummerPopup { get; set; }
        [Option("spring")]
        public bool SpringPopup { get; set; }
        [Option("newyear")]
        public bool NewYearPopup { get; set; }
        [Option("fouroffers")]
        public bool FourOffers { get; set; }
        [Option("showsixweekspopup")]
        public bool ShowSixWeeksPopup { get; set; }
        [Option("showshreddingpopup")]
        public bool ShowShreddingPopup { get; set; }

        /// <summary>
        /// Has no Option attribute, so no switch is bound to it; it starts at 0 and changes only
        /// through its setter.
        /// </summary>
        public int Fragments { get; set; } = 0;
    }
}
