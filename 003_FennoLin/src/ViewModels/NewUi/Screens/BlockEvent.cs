/*
 * Holds one entry of the program blocker's activity list and turns its stored English result and
 * reason into the local language for display. ResultWord and ReasonWord match whole known phrases
 * and read a named spyware reason apart. Anything else goes to TrustDisplay.Text. Reported hides
 * the not-spyware action once the row has been reported.
 */
using Prism.Mvvm;
using Services.Localization;
using Services.Reputation;
using Services.TrustRating;

namespace FennoLin.ViewModels.NewUi.Screens
{
    public class BlockEvent : BindableBase
    {
        public string Program { get; set; }
        public string Path { get; set; }
        public string Reason { get; set; }
        public string When { get; set; }
        public string Result { get; set; }

        // The stored result and reason are English keys; they are matched
        // whole and shown here in this computer's language.
        public bool IsAllowed { get { return Result != null && Result.StartsWith("Allowed"); } }
        public string ResultText { get { return ResultWord(Result); } }
        public string ReasonText { get { return ReasonWord(Reason); } }

        /// <summary>
        /// A null result also reaches the default branch, so unknown and missing results both go
        /// through TrustDisplay.Text.
        /// </summary>
        public static string ResultWord(string result)
        {
            switch (result)
            {
                case "Blocked": return Loc.T("Secure.Blocker.Result.Blocked");
                case "Blocked by you": return Loc.T("Secure.Blocker.Result.BlockedByYou");
                case "Allowed by you": return Loc.T("Secure.Blocker.Result.AllowedByYou");
                case "Blocked (no answer)": return Loc.T("Secure.Blocker.Result.NoAnswer");
                case "Allowed (no answer)": return Loc.T("Secure.Blocker.Result.AllowedNoAnswer");
                case "Removed by you": return Loc.T("Secure.Blocker.Result.RemovedByYou");
                default: return TrustDisplay.Text(result);
            }
        }
        public static string ReasonWord(string reason)
        {
            if (reason == null) return null;
            switch (reason)
            {
                case "Known spyware": return Loc.T("Secure.Blocker.Reason.KnownSpyware");
                case "Remote access": return Loc.T("Secure.Blocker.Reason.RemoteAccess");
                case "Blocked by you": return Loc.T("Secure.Blocker.Reason.BlockedByYou");
                case "Unsigned, suspicious": return Loc.T("Secure.Blocker.Reason.UnsignedSuspicious");
                case "On your Allowed list": return Loc.T("Secure.Blocker.Reason.OnAllowedList");
                case "Unsigned, unknown": return Loc.T("Secure.Blocker.Reason.UnsignedUnknown");
                case "Asked about today": return Loc.T("Secure.Blocker.Reason.AskedToday");
                case "Suspicious (new detection)": return Loc.T("Secure.Blocker.Reason.SuspiciousNew");
                case "Lock Mode turned off from the alert": return Loc.T("Secure.Blocker.Reason.LockModeOff");
                case "Allowed (alert limit reached)": return Loc.T("Secure.Blocker.Reason.AlertLimit");
            }
            // A reason such as Known spyware (Abc) keeps only the text inside the brackets. The
            // prefix is 15 characters, so for this 19-character reason Substring(15, 3) yields
            // Abc, which is placed into the localized named-spyware phrase.
            if (reason != null && reason.StartsWith("Known spyware (") && reason.EndsWith(")"))
                return Loc.F("Secure.Blocker.Reason.KnownSpywareNamed",
                    reason.Substring("Known spyware (".Length, reason.Length - "Known spyware (".Length - 1));
            return TrustDisplay.Text(reason);
        }

        // Not null when this row came out of the blocker's activity list;
        // sample entries leave it null.
        public DetectionRef Detection { get; set; }
        private bool _reported;
        public bool Reported
        {
            get { return _reported; }
            // ShowNotSpyware is derived from this field, so it is raised here too, or its
            // visibility would not update.
            set { SetProperty(ref _reported, value); RaisePropertyChanged("ShowNotSpyware"); }
        }
        /// <summary>
        /// Rows without a Detection, such as sample rows, never show the action.
        /// </summary>
        public bool ShowNotSpyware { get { return Detection != null && !_reported; } }
    }
}
