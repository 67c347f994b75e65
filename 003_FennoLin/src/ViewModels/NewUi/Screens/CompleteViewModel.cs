/*
 * Carries the scan-complete summary: a title, the space recovered, and lines for what was removed
 * and what was skipped. It also holds flags for the admin clean offer, the note, the review
 * request and an upsell. The Has values and SeeRemovedText are worked out from the lists and
 * NothingRemoved each time the view asks.
 */
using System.Collections.Generic;
using System.Windows.Input;
using Prism.Mvvm;
using Services.Localization;

namespace FennoLin.ViewModels.NewUi.Screens
{
    public class CompleteViewModel : BindableBase
    {
        public string Title { get; set; }
        public string Recovered { get; set; }

        // What the scan actually did, one line each.
        public List<string> RemovedLines { get; set; } = new List<string>();
        public List<string> SkippedLines { get; set; } = new List<string>();
        /// <summary>
        /// Both lists start empty, so a new summary shows neither section until lines are given.
        /// </summary>
        public bool HasRemovedLines { get { return RemovedLines.Count > 0; } }
        public bool HasSkippedLines { get { return SkippedLines.Count > 0; } }
        public ICommand SeeRemovedCommand { get; set; }
        public bool ShowCleanAsAdmin { get; set; }
        public ICommand CleanAsAdminCommand { get; set; }

        private bool _note;
        public bool ShowCarlsNote { get { return _note; } set { SetProperty(ref _note, value); } }
        public ICommand DismissNoteCommand { get; set; }
        public bool IsFirstScanOffer { get; set; }
        public string UpsellLine { get; set; }
        public string BrowsersSkippedLine { get; set; }
        public bool NothingRemoved { get; set; }
        /// <summary>
        /// Always the opposite of NothingRemoved.
        /// </summary>
        public bool SomethingRemoved { get { return !NothingRemoved; } }

        // With nothing removed but something skipped, the header button
        // offers to explain why instead of showing what was removed.
        public string SeeRemovedText
        {
            get { return Loc.T(NothingRemoved && HasSkippedLines ? "Scan.Complete.SeeWhy" : "Scan.Complete.SeeRemoved"); }
        }

        private string _restartLine;
        /// <summary>
        /// Raises a change notice, so the line can change after the screen is shown, unlike the
        /// plain properties above.
        /// </summary>
        public string RestartLine { get { return _restartLine; } set { SetProperty(ref _restartLine, value); } }
        public ICommand UpgradeCommand { get; set; }

        private bool _review;
        public bool ShowReviewAsk { get { return _review; } set { SetProperty(ref _review, value); } }
        public ICommand ReviewCommand { get; set; }
        public ICommand DismissReviewCommand { get; set; }
        public ICommand ReadNoteCommand { get; set; }
        public ICommand CloseCommand { get; set; }

        public static CompleteViewModel CreateSample(bool pro)
        {
            // Free previews show the note and the first-scan offer; Pro previews hide both.
            return new CompleteViewModel
            {
                Title = "Done.", Recovered = "Freed 1.2 GB",
                RemovedLines = new List<string> { "Spyware: Browser hijacker", "Tracking cookies: 161 removed", "Junk files: 1.2 GB (4,511 items)" },
                SkippedLines = new List<string> { "Tracking cookies: 43 not removed (Firefox was open)" },
                ShowCarlsNote = !pro, IsFirstScanOffer = !pro
            };
        }
    }
}
