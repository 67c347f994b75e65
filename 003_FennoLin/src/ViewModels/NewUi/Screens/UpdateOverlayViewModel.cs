/*
 * Carries the text and issue count for the overlay shown after an update. The view binds the
 * count, its label, a button whose wording depends on whether issues were found, and the
 * release-note bullets. The owner sets every value; the class only computes the derived lines.
 */
using System.Collections.Generic;
using System.Windows.Input;
using Prism.Mvvm;
using Services.AppUpdate;
using Services.Localization;

// Update overlay: the window greets the user after an update.

namespace FennoLin.ViewModels.NewUi.Screens
{
    /// <summary>
    /// Update overlay: what installed, how many issues the scan after it found, and a button
    /// that runs a scan, or a scan and fix when issues were found.
    /// </summary>
    public class UpdateOverlayViewModel : BindableBase
    {
        /// <summary>The line that says which version was installed.</summary>
        public string VersionLine { get; set; }
        public int Issues { get; set; }
        /// <summary>
        /// Zero or a negative count means no issues and picks the plain scan wording.
        /// </summary>
        public bool HasIssues { get { return Issues > 0; } }
        // The two figures the view binds for the result sentences: the count string
        // ("13") and the plural label carrying it.
        public string IssuesText { get { return Loc.N(Issues); } }
        public string IssuesLabel { get { return Loc.P("Options.UpdateOverlay.IssuesFound", Issues); } }


        /// <summary>The sentence describing what the scan after the update detected.</summary>
        public string Detected { get; set; }

        public string ButtonText
        {
            // Computed on each read; Issues raises no notification, so changing it after binding
            // doesn't refresh these lines.
            get { return Loc.T(HasIssues ? "Options.UpdateOverlay.ScanFix" : "Options.UpdateOverlay.RunScan"); }
        }

        public ICommand ActionCommand { get; set; }
        public ICommand CloseCommand { get; set; }

        /// <summary>The release-note bullets shown after the update.</summary>
        public List<string> WhatsNew { get; set; } = new List<string>();

        public static UpdateOverlayViewModel CreateSample(bool pro)
        {
            // With 17569 issues the sample gets the scan-and-fix wording. The bullets are copied
            // into a new list, so editing WhatsNew leaves the built-in list unchanged.
            return new UpdateOverlayViewModel
            {
                VersionLine = "Updated to DraleRel version 5.4.0.1",
                Issues = 17569,
                Detected = "A quick scan ran after your update and detected privacy risks, junk files, and registry issues",
                WhatsNew = new List<string>(UpdateNotice.BuiltInWhatsNew),
            };
        }
    }
}
