/*
 * Describes the drive health screen: one card per drive with a verdict, a note and small stat
 * chips. DiskStat.Temperature builds the temperature chip from a Celsius reading, and
 * DiskHealthService supplies the Fahrenheit value and the warm or hot level. A card's State comes
 * from its Kind, or else from the English verdict, and it decides whether the scan button shows.
 * WarnMe reports its changes through WarnChanged.
 */
using System.Collections.Generic;
using System.Windows.Input;
using Prism.Mvvm;
using Services.DiskHealth;
using Services.Localization;

namespace FennoLin.ViewModels.NewUi.Screens
{
    public class DiskStat
    {
        public string Value { get; set; }
        public string Label { get; set; }
        public bool Warn { get; set; }
        public string Tip { get; set; }
        // The temperature chip's verdict: normal, warm or hot — see
        // DiskHealthService.TempLevelOf.
        public string Verdict { get; set; }
        public string Level { get; set; }
        public bool HasVerdict { get { return !string.IsNullOrEmpty(Verdict); } }

        // A temperature chip: the value is shown in the chosen unit with the
        // other unit as its tip, and the level depends on whether the drive
        // is an SSD.
        public static DiskStat Temperature(int celsius, bool ssd, bool useCelsius)
        {
            // Both texts are built so one can be the value and the other the tip. With useCelsius
            // false, the Fahrenheit text is shown and Celsius becomes the tip.
            var inC = Loc.F("Tools.DiskHealth.Stat.TempValue", celsius);
            var inF = Loc.F("Tools.DiskHealth.Stat.TempValueF", DiskHealthService.ToFahrenheit(celsius));
            // One level drives the verdict text, the level name and Warn, so they always agree;
            // warm and hot both set Warn.
            var level = DiskHealthService.TempLevelOf(celsius, ssd);
            return new DiskStat
            {
                Value = useCelsius ? inC : inF,
                Tip = useCelsius ? inF : inC,
                Label = Loc.T("Tools.DiskHealth.Stat.Temperature"),
                Verdict = Loc.T(level == TempLevel.Hot ? "Tools.DiskHealth.Temp.TooHot" : level == TempLevel.Warm ? "Tools.DiskHealth.Temp.Warm" : "Tools.DiskHealth.Temp.Normal"),
                Level = level == TempLevel.Hot ? "hot" : level == TempLevel.Warm ? "warm" : "normal",
                Warn = level != TempLevel.Normal
            };
        }
    }

    public class DiskCard
    {
        public object Data { get; set; }

        public string Name { get; set; }
        public string Model { get; set; }
        public string Health { get; set; }
        public string Verdict { get; set; }
        // When set, overrides the state read from the verdict.
        public string Kind { get; set; }
        public string NoteBold { get; set; }
        public string Note { get; set; }
        public string State
        {
            // Kind wins when it is set. Otherwise Good maps to good, Not available to na and Bad
            // to bad; any other verdict, such as Showing wear, maps to caution.
            get { return Kind ?? (Verdict == "Good" ? "good" : Verdict == "Not available" ? "na" : Verdict == "Bad" ? "bad" : "caution"); }
        }
        public List<DiskStat> Stats { get; set; } = new List<DiskStat>();
        /// <summary>
        /// Only drives in the good state offer a scan.
        /// </summary>
        public bool ShowScan { get { return State == "good"; } }
    }

    public class DiskHealthViewModel : BindableBase
    {
        public List<DiskCard> Disks { get; set; } = new List<DiskCard>();

        private bool _warn = true;
        public bool WarnMe
        {
            get { return _warn; }
            // The callback runs only on a real change, and it gets the new value.
            set { if (SetProperty(ref _warn, value)) WarnChanged?.Invoke(value); }
        }
        public System.Action<bool> WarnChanged;

        public ICommand BackCommand { get; set; }
        public ICommand ScanCommand { get; set; }
        public ICommand CheckNowCommand { get; set; }
        public bool IsChecking { get; set; }
        /// <summary>
        /// The opposite of IsChecking, worked out when asked; neither one raises a change notice.
        /// </summary>
        public bool ShowCheckNow { get { return !IsChecking; } }
        public string LastCheckedLine { get; set; }

        /// <summary>
        /// Celsius readings for the two sample cards: the hard drive's and the SSD's.
        /// </summary>
        public static int TempSample1 = 38, TempSample2 = 41;
        public static DiskHealthViewModel CreateSample(bool pro)
        {
            // Each sample card sets Kind to the state its verdict would give anyway. The
            // temperature unit follows DiskHealthService.UsesCelsius.
            return new DiskHealthViewModel
            {
                LastCheckedLine = "Last checked: Nov 30, 4:12 PM",
                Disks =
                {
                    new DiskCard { Name = "Data (D:)", Model = "WD Blue 2 TB · Hard drive", Verdict = "Showing wear", Kind = "caution", Stats = { DiskStat.Temperature(TempSample1, false, DiskHealthService.UsesCelsius()), new DiskStat { Value = "3.6 years", Label = "powered on" } }, Note = Loc.T("Tools.DiskHealth.Line.Wear") },
                    new DiskCard { Name = "OS (C:)", Model = "Samsung 980 1 TB · SSD", Verdict = "Good", Kind = "good", Stats = { DiskStat.Temperature(TempSample2, true, DiskHealthService.UsesCelsius()), new DiskStat { Value = "4%", Label = "life used" }, new DiskStat { Value = "8 months", Label = "powered on" } }, Note = Loc.T("Tools.DiskHealth.Line.Good") },
                    new DiskCard { Name = "Backup (F:)", Model = "Seagate Expansion 4 TB · Hard drive", Verdict = "Not available", Kind = "na", Note = "DraleRel couldn't read this drive's health records." }
                }
            };
        }
    }
}
