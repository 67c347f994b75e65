/*
 * Runs one alert prompt in place of the normal start-up when the app is started with one of three
 * command-line flags. TryRun picks the first flag that has a value after it and hands that value
 * to NetMon, Secrets or Game. Each of these may first wait for a quiet moment, then builds an
 * AlertContent, shows it in an AlertPopupWindow and blocks in Application.Run until the window
 * closes. The window's Act callback gets the pressed button's number and turns it into a
 * PopupOutcome. Depending on the choice, it asks the engine service to block or allow, or starts
 * the app again on a screen through OpenScreen.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using Services;
using Services.Blocker;
using Services.GameReport;
using Services.Localization;
using Services.SecretsGuard;
using Services.Utils;

namespace FennoLin.Views.NewUi
{
    /// <summary>
    /// Shows the one-shot alert prompts of the Pro features, which are started through a command-line
    /// flag, and passes the user's choice on to the engine service.
    /// </summary>
    public static class ProFeatureAlerts
    {
        /// <summary>Handles the one-shot prompt if <paramref name="args"/> carries it, and says whether it
        /// did - so the caller doesn't go on with its own start-up. <c>--netmonalert &lt;path&gt;
        /// [--country &lt;file&gt;]</c>, <c>--secretsalert &lt;id&gt;</c>, <c>--gamereport
        /// &lt;id&gt;</c>.</summary>
        public static bool TryRun(string[] args)
        {
            // Flags are tried in a fixed order, so if several are present only the network one
            // runs. A flag that is the last argument has no value and is skipped, so the next flag
            // is tried. Only one prompt can run per process, because each handler creates a WPF
            // Application and only one may exist per AppDomain.
            int i = Array.IndexOf(args, "--netmonalert");
            if (i >= 0 && i + 1 < args.Length)
            {
                // --country is looked up anywhere in args, not only after the path. For
                // {"--netmonalert", "a.exe", "--country", "x"} this calls NetMon("a.exe", "x");
                // without the flag, country is null.
                int c = Array.IndexOf(args, "--country");
                NetMon(args[i + 1], c >= 0 && c + 1 < args.Length ? args[c + 1] : null);
                return true;
            }
            i = Array.IndexOf(args, "--secretsalert");
            if (i >= 0 && i + 1 < args.Length)
            {
                Secrets(args[i + 1]);
                return true;
            }
            i = Array.IndexOf(args, "--gamereport");
            if (i >= 0 && i + 1 < args.Length)
            {
                Game(args[i + 1]);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Upper-cases only the first character, using the invariant culture, and keeps the rest,
        /// so "secrets" gives "Secrets"; null or empty gives an empty string.
        /// </summary>
        private static string Cap(string id) => string.IsNullOrEmpty(id) ? "" : char.ToUpperInvariant(id[0]) + id.Substring(1);

        /// <summary>Waits, checking every 30 seconds, until the user is not busy for popups, has
        /// do-not-disturb off and isn't using the camera or microphone. Gives up after
        /// <paramref name="max"/>.</summary>
        private static bool WaitForQuiet(TimeSpan max)
        {
            // The busy check runs once before the deadline is looked at, so even a zero max gets
            // one check. With four hours and 30-second sleeps, that is at most about 480 checks.
            DateTime deadline = DateTime.UtcNow + max;
            for (;;)
            {
                bool busy;
                try
                {
                    busy = PCUtils.IsUserBusyForPopups(out string _)
                        || BackgroundWork.DoNotDisturbOn()
                        || BackgroundWork.CameraOrMicrophoneInUse();
                }
                catch (Exception)
                {
                    // A failing check counts as not busy, so an error shows the prompt rather than
                    // holding it back until the deadline.
                    busy = false;
                }

                if (!busy)
                    return true;
                if (DateTime.UtcNow > deadline)
                    return false;
                System.Threading.Thread.Sleep(TimeSpan.FromSeconds(30));
            }
        }

        /// <summary>Starts the app again on the given screen.</summary>
        private static void OpenScreen(string key)
        {
            try
            {
                // The using block disposes the Process handle at once, without waiting for the new
                // instance. Any start failure is swallowed, so the popup can still show its
                // outcome.
                using (Process.Start(Assembly.GetEntryAssembly().Location, "--screen " + key)) { }
            }
            catch (Exception)
            {
            }
        }

        private static void NetMon(string path, string country)
        {
            // If the user is still busy at the four-hour deadline, the alert is dropped and no
            // window is shown.
            if (!WaitForQuiet(TimeSpan.FromHours(4)))
                return;
            var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
            var content = new AlertContent
            {
                Brand = "DraleRel Outgoing Firewall",
                Heading = Loc.T("Alerts.NetMon.Heading"),
                Body = Loc.T("Alerts.NetMon.Body"),
                ItemName = Path.GetFileName(path),
                ItemDetail = path,
                Flags = { Loc.T("Alerts.NetMon.Flag") },
                Primary = Loc.T("Alerts.NetMon.Block"),
                Secondary = Loc.T("Alerts.NetMon.Allow"),
                PrimaryIsRed = true,
            };
            string sending = AlertWording.SendingTo(country);
            if (sending != null)
                content.Flags.Add(sending);
            // The creation time is read only when the file exists, and any error leaves it null;
            // in either case the arrival flag rests on what AlertWording.Arrived returns for null.
            DateTime? writtenUtc = null;
            try
            {
                if (File.Exists(path))
                    writtenUtc = File.GetCreationTimeUtc(path);
            }
            catch (Exception)
            {
            }
            string arrived = AlertWording.Arrived(writtenUtc, DateTime.UtcNow);
            if (arrived != null)
                content.Flags.Add(arrived);
            var w = new AlertPopupWindow(content);
            w.Act = choice =>
            {
                // Choice 1 is the red Block button and 2 is Allow; any other value returns null
                // with no service call.
                if (choice != 1 && choice != 2)
                    return null;
                // The engine service carries out the block or allow.
                string failure;
                // A null reply from the service means failure, with the reason in failure; the
                // failure outcome gets 3000 instead of 2500.
                bool ok = Services.Admin.ProFeaturesViaService.Ask(
                    "netmon", choice == 1 ? "block" : "allow", path, out failure) != null;
                return new PopupOutcome(
                    ok ? Loc.T(choice == 1 ? "Alerts.NetMon.Blocked" : "Alerts.NetMon.Allowed")
                       : Loc.F("Secure.NetMon.Failed", failure), ok ? 2500 : 3000);
            };
            // Blocks until the window closes, and ShutdownMode.OnMainWindowClose then ends the
            // application.
            app.Run(w);
        }

        private static void Secrets(string id)
        {
            // If no stored alert matches the id, the method returns and no prompt is shown.
            SecretsAlert alert = SecretsGuardHost.Load().Alerts.FirstOrDefault(x => x.Id == id);
            if (alert == null)
                return;
            // Waits up to ten minutes for the user not to be busy, then asks anyway.
            for (int i = 0; i < 20; i++)
            {
                bool busy;
                try
                {
                    // Unlike WaitForQuiet, this makes only the popup-busy check, so do-not-disturb
                    // and camera or microphone use don't delay this prompt; an error counts as not
                    // busy.
                    busy = PCUtils.IsUserBusyForPopups(out string _);
                }
                catch (Exception)
                {
                    busy = false;
                }
                if (!busy)
                    break;
                System.Threading.Thread.Sleep(TimeSpan.FromSeconds(30));
            }
            var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
            var content = new AlertContent
            {
                Brand = "DraleRel Secrets Guard",
                Heading = Loc.T("Alerts.Secrets.Heading"),
                Body = Loc.T("Alerts.Secrets.Body"),
                ItemName = Path.GetFileName(alert.Program),
                ItemDetail = alert.Program,
                Flags = { Loc.F("Secure.Secrets.ReadLine",
                    SecretTargets.ReadList(alert.Read, null, 4)) },
                Primary = Loc.T("Alerts.Secrets.Block"),
                Secondary = Loc.T("Alerts.Secrets.Allow"),
                Third = Loc.T("Alerts.Secrets.Open"),
                PrimaryIsRed = true,
            };
            if (alert.DownloadedFrom != null)
                content.Flags.Add(Loc.F("Secure.Secrets.From", alert.DownloadedFrom));
            string arrived = AlertWording.Arrived(alert.FileCreatedUtc, DateTime.UtcNow);
            if (arrived != null)
                content.Flags.Add(arrived);
            var w = new AlertPopupWindow(content);
            w.Act = choice =>
            {
                // Choice 3 is the third button; it opens the passwords screen without calling the
                // service.
                if (choice == 3)
                {
                    OpenScreen("secrets");
                    return new PopupOutcome(PopupResultText.OpeningDraleRel, 2000);
                }
                if (choice != 1 && choice != 2)
                    return null;
                // The engine service carries out the block or allow; a block also opens the
                // passwords screen.
                string failure;
                bool ok = Services.Admin.ProFeaturesViaService.Ask(
                              "secrets", choice == 1 ? "block" : "allow", id, out failure) != null;
                // On failure no screen is opened, even for a block.
                if (!ok)
                    return new PopupOutcome(Loc.F("Secure.NetMon.Failed", failure), 3000);
                if (choice == 1)
                    OpenScreen("secrets");
                return new PopupOutcome(
                    Loc.T(choice == 1 ? "Alerts.Secrets.Blocked" : "Alerts.Secrets.Allowed"), 2500);
            };
            app.Run(w);
        }

        private static void Game(string id)
        {
            // Waits up to six hours for a quiet moment.
            if (!WaitForQuiet(TimeSpan.FromHours(6)))
                return;
            // The session is loaded after the wait, so a session marked Seen during those hours,
            // or no longer stored, gets no prompt.
            GameSession session = GameReportHost.LoadAll().FirstOrDefault(x => x.Id == id);
            if (session == null || session.Seen)
                return;
            var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
            // AverageFps is rounded with Math.Round's default round-to-even rule before
            // formatting, so 59.6 gives 60 and 60.5 also gives 60.
            var content = new AlertContent
            {
                Brand = "DraleRel Game Report",
                Heading = Loc.T("Alerts.Game.Heading"),
                Body = Loc.F("Alerts.Game.Body", session.Game,
                    Loc.N((long)Math.Round(session.AverageFps)), session.Stutters),
                Primary = Loc.T("Alerts.Game.Open"),
                Secondary = Loc.T("Alerts.Game.Later"),
                PrimaryIsRed = false,
            };
            var w = new AlertPopupWindow(content);
            w.Act = c =>
            {
                // Only the first button acts; Later or any other choice returns null.
                if (c != 1)
                    return null;
                OpenScreen("gamereport");
                return new PopupOutcome(PopupResultText.OpeningDraleRel, 2000);
            };
            app.Run(w);
        }
    }
}
