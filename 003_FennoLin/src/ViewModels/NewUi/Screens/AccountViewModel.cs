/*
 * Backs the account-recovery screen: one row per installed browser with its saved-password state,
 * plus a fixed five-step checklist whose ticks are stored through AccountProtection. Load chooses
 * the alert and subtitle from the removed-stealer name, builds browser rows through RowFor and
 * Friendly, then restores each step's tick and wires it to save later changes. Stored ticks are
 * matched to steps by Key, so the keys must stay stable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Prism.Mvvm;
using Services.Localization;
using Services.SecurityExtras;

namespace FennoLin.ViewModels.NewUi.Screens
{
    public class AcctBrowserRow
    {
        public BrowserAccounts Data { get; set; }
        public string Name { get; set; }
        public string Detail { get; set; }
        public List<string> Sites { get; set; }
        public bool NoPasswords { get; set; }
        /// <summary>
        /// True only for a nonzero count with at least one listed site; a browser with passwords
        /// but a null or empty site list shows none.
        /// </summary>
        public bool HasPasswords { get { return !NoPasswords && Sites != null && Sites.Count > 0; } }
        /// <summary>
        /// Also true for a negative count, which is the case shown with the browser's note.
        /// </summary>
        public bool CanOpenSettings { get { return !NoPasswords; } }
    }

    public class AcctStep : BindableBase
    {
        public string Key { get; set; }
        public int Number { get; set; }
        public string Title { get; set; }
        public string Text { get; set; }
        public string Button { get; set; }           // non-null → a button, not a checkbox
        public bool HasButton { get { return !string.IsNullOrEmpty(Button); } }
        /// <summary>
        /// Exactly one of the two is true, so every step shows either a button or a checkbox; in
        /// the default list only the fifth step has a button.
        /// </summary>
        public bool HasCheck { get { return !HasButton; } }
        private bool _done;
        /// <summary>
        /// Changed runs only when the value really changes, so setting the same tick again writes
        /// nothing.
        /// </summary>
        public bool Done { get { return _done; } set { if (SetProperty(ref _done, value)) { if (Changed != null) Changed(this); } } }
        public Action<AcctStep> Changed;   // wired by the owning view model to save the tick
    }

    public class AccountViewModel : BindableBase
    {
        public List<AcctBrowserRow> Browsers { get; set; } = new List<AcctBrowserRow>();
        public List<AcctStep> Steps { get; set; } = new List<AcctStep>();
        public string Subtitle { get; set; } = Loc.T("Secure.Account.Subtitle");
        public string AlertBold { get; set; }        // whose name to say, or null
        public bool HasAlert { get { return !string.IsNullOrEmpty(AlertBold); } }
        private string _message;
        public string Message { get { return _message; } set { SetProperty(ref _message, value); } }
        public ICommand BackCommand { get; set; }
        public ICommand ShowListCommand { get; set; }
        public ICommand OpenSettingsCommand { get; set; }
        public ICommand SignOutCommand { get; set; }

        public static List<AcctStep> DefaultSteps()
        {
            // These keys are what the checklist store keeps, so renaming one drops its saved tick.
            return new List<AcctStep>
            {
                new AcctStep { Key = "email", Number = 1, Title = Loc.T("Secure.Account.Step1.Title"),
                    Text = Loc.T("Secure.Account.Step1.Text") },
                new AcctStep { Key = "bank", Number = 2, Title = Loc.T("Secure.Account.Step2.Title"),
                    Text = Loc.T("Secure.Account.Step2.Text") },
                new AcctStep { Key = "signout", Number = 3, Title = Loc.T("Secure.Account.Step3.Title"),
                    Text = Loc.T("Secure.Account.Step3.Text") },
                new AcctStep { Key = "rest", Number = 4, Title = Loc.T("Secure.Account.Step4.Title"),
                    Text = Loc.T("Secure.Account.Step4.Text") },
                new AcctStep { Key = "clear", Number = 5, Title = Loc.T("Secure.Account.Step5.Title"),
                    Text = Loc.T("Secure.Account.Step5.Text"), Button = Loc.T("Secure.Account.Step5.Button") }
            };
        }

        public static AccountViewModel CreateSample(bool pro)
        {
            var m = new AccountViewModel
            {
                Subtitle = Loc.T("Secure.Account.SubtitleRemoved"),   // implies the alert
                AlertBold = "Removed Nov 15: RedLine Stealer.",
                Browsers =
                {
                    RowFor(new BrowserAccounts { Browser = "Chrome", SavedPasswords = 48, PasswordSites = new List<string> { "amazon.com", "paypal.com" } }, "Google Chrome"),
                    RowFor(new BrowserAccounts { Browser = "Edge", SavedPasswords = 0 }, "Microsoft Edge")
                },
                Steps = DefaultSteps()
            };
            return m;
        }

        public static AcctBrowserRow RowFor(BrowserAccounts b, string name)
        {
            // Detail picks one of three texts: a negative count shows the browser's own Note, zero
            // shows the no-passwords text, and a positive count such as 48 goes through the
            // saved-passwords count text.
            return new AcctBrowserRow
            {
                Data = b, Name = name, Sites = b.PasswordSites,
                NoPasswords = b.SavedPasswords == 0,
                Detail = b.SavedPasswords < 0 ? b.Note :
                         b.SavedPasswords == 0 ? Loc.T("Secure.Account.NoSavedPasswords") :
                         Loc.P("Secure.Account.SavedPasswords", b.SavedPasswords)
            };
        }

        // Real: the browsers found, the checklist as last saved.
        public static AccountViewModel Load(string removedStealer)
        {
            var m = new AccountViewModel();
            // A null name leaves the default subtitle and no alert.
            if (removedStealer != null)
            {
                m.AlertBold = removedStealer;
                m.Subtitle = Loc.T("Secure.Account.SubtitleRemoved");
            }
            // Browsers that AccountProtection does not report as installed are skipped.
            foreach (var b in AccountProtection.Read(null, null).Where(x => AccountProtection.IsInstalled(x.Browser)))
                m.Browsers.Add(RowFor(b, Friendly(b.Browser)));
            var done = AccountProtection.LoadChecklist();
            m.Steps = DefaultSteps();
            foreach (var s in m.Steps)
            {
                // Ticks are restored before Changed is attached, so loading does not write the
                // checklist back.
                s.Done = done.Contains(s.Key);
                s.Changed = delegate(AcctStep st)
                {
                    // The stored checklist is read again on each change instead of reusing done,
                    // so each save starts from what is stored at that moment.
                    var d = AccountProtection.LoadChecklist();
                    if (st.Done) d.Add(st.Key); else d.Remove(st.Key);
                    AccountProtection.SaveChecklist(d);
                };
            }
            return m;
        }

        public static string BrowserDetail(int passwords, int sites)
        {
            return Loc.F("Secure.Account.BrowserDetail", new object[] {
                Loc.P("Secure.Account.SavedPasswords", passwords),
                Loc.P("Secure.Account.SignedInSites", sites) });
        }

        private static string Friendly(string b)
        {
            // Unknown browser names are shown as given.
            return b == "Chrome" ? "Google Chrome" : b == "Edge" ? "Microsoft Edge" : b == "Firefox" ? "Mozilla Firefox" : b;
        }
    }
}
