/*
 * Turns one history event into a row for the activity timeline, with a relative or dated time
 * label, a chip for the scan type or protection event, and count text per category with its items
 * and detections. From is the entry point and copies the event's fields once. Only the expansion
 * flag changes later.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Prism.Mvvm;
using Services.Localization;
using Services.Utils;

namespace FennoLin.ViewModels.NewUi.Screens
{
    public class TimelineRow : BindableBase
    {
        public HistoryEvent Data { get; set; }
        public string When { get; set; }
        public string Title { get; set; }
        public string Chip { get; set; }
        public string Kind { get; set; }
        public string Summary { get; set; }
        public string Size { get; set; }
        /// <summary>
        /// With no event attached, details exist only when categories or detections were filled in;
        /// otherwise HistoryBuilder.Expands decides.
        /// </summary>
        public bool HasDetails => Data == null ? Categories.Count > 0 || Detections.Count > 0 : HistoryBuilder.Expands(Data);
        public bool HasRemovedList => Data?.RunId != null;
        private bool _open;
        /// <summary>
        /// SetProperty raises change notification, so the view updates when a row is opened or
        /// closed; the other properties are not expected to change after From.
        /// </summary>
        public bool IsExpanded { get => _open; set => SetProperty(ref _open, value); }
        public List<TimelineCat> Categories { get; set; } = new List<TimelineCat>();
        public List<TimelineDetection> Detections { get; set; } = new List<TimelineDetection>();

        public static TimelineRow From(HistoryEvent e, DateTime nowLocal)
        {
            DateTime l = e.WhenUtc.ToLocalTime();
            // Comparisons use local calendar dates, so 23:50 on the previous day shows as
            // yesterday even minutes later; dates in the current year omit the year.
            string when = l.Date == nowLocal.Date ? Loc.F("Options.History.Today", Loc.Time(l))
                : l.Date == nowLocal.Date.AddDays(-1) ? Loc.F("Options.History.Yesterday", Loc.Time(l))
                : l.Year == nowLocal.Year ? LocDates.MonthDayTime(l) : LocDates.Medium(l);
            return new TimelineRow
            {
                Data = e, When = when, Title = e.Title, Kind = e.Kind, Summary = e.Summary, Size = e.Size,
                Chip = e.Kind == "scan" ? ScanTypeLabel(e.ScanType) : e.Kind == "protection" ? Loc.T("Options.History.Chip.Protection") : null,
                Categories = e.Categories.Select(c => new TimelineCat
                {
                    Label = c.Label,
                    Count = c.Cleaned > 0 ? (c.Found > c.Cleaned ? Loc.P("Options.History.CleanedOf", c.Cleaned, Loc.N(c.Found)) : Loc.P("Options.History.Cleaned", c.Cleaned))
                        : Loc.P("Options.History.Found", c.Found),
                    Items = c.Items.ToList(),
                    Detections = (c.Detections ?? new List<Services.Reputation.DetectionRef>()).Select(TimelineDetection.From).ToList()
                }).ToList(),
                Detections = (e.Detections ?? new List<Services.Reputation.DetectionRef>()).Select(TimelineDetection.From).ToList(),
            };
        }
        /// <summary>
        /// Unrecognised scan types are shown as given, without localization.
        /// </summary>
        public static string ScanTypeLabel(string type) => type == "Manual" ? Loc.T("Options.History.Chip.Manual") : type == "Automatic" ? Loc.T("Options.History.Chip.Automatic")
            : type == "Quick Check" ? Loc.T("Options.History.Chip.QuickCheck") : type == "After update" ? Loc.T("Options.History.Chip.AfterUpdate") : type;
    }
}
