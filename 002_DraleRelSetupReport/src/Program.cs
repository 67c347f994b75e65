/*
 * Runs once after a failed installation. Main reads the facts file and the log, scrubs both with
 * the current user, machine and profile names, and adds Windows details from ReadWindows. It then
 * builds the event and envelope through ReportCore. When asked to send, it posts the envelope, and
 * if that is off or fails, it writes the JSON and log to a local file instead. A timer ends the
 * process with exit code 2 after 25 seconds, whatever step is running.
 */
using System;
using System.IO;
using System.Text;
using System.Net;
using Microsoft.Win32;

namespace DraleRel.SetupReport
{
    public class WindowsInfo
    {
        public string Name = "", Edition = "", DisplayVersion = "", Version = "", Build = "", Bits = "";
        /// <summary>
        /// Joins the parts into one line, and the Replace squeezes the doubled spaces that empty
        /// parts leave behind.
        /// </summary>
        public override string ToString() { return (Name + " " + Edition + " " + DisplayVersion + " (build " + Build + ", " + Bits + ")").Replace("  ", " ").Trim(); }
    }

    internal static class Program
    {
        static int Main(string[] args)
        {
            // If anything hangs, including a slow network call, the process exits with code 2
            // after 25 seconds. Disposing the timer in finally cancels this on a normal return.
            var watchdog = new System.Threading.Timer(_ => Environment.Exit(2), null, 25000, System.Threading.Timeout.Infinite);
            try
            {
                // Expects the mode, the facts path, the log path and the output folder. Only an
                // exact "--send" enables uploading.
                if (args.Length < 4) return 1;
                bool send = args[0] == "--send";
                string factsRaw = "", logRaw = "";
                try { factsRaw = File.ReadAllText(args[1]); } catch { }
                // The sharing flags let the log be read while another process still has it open
                // for writing or deletion. Encoding.Default is used unless a byte order mark says
                // otherwise.
                try { using (var fs = new FileStream(args[2], FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) using (var sr = new StreamReader(fs, Encoding.Default, true)) logRaw = sr.ReadToEnd(); }
                catch { }

                string userName = Environment.UserName, machine = Environment.MachineName, profile = "";
                try { profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile); } catch { }
                // Facts are scrubbed as raw text before parsing, so personal details in both keys
                // and values are masked.
                var facts = ReportCore.ParseFacts(ReportCore.Scrub(factsRaw, userName, machine, profile));
                string log = ReportCore.Scrub(ReportCore.LastRun(logRaw), userName, machine, profile);
                string eventId = Guid.NewGuid().ToString("N");
                string json = ReportCore.BuildEvent(facts, ReadWindows(), log, eventId, DateTime.UtcNow);
                byte[] body = ReportCore.BuildEnvelope(json, eventId, log);

                // Exit code 0 means the report was accepted by the service. Every other path,
                // including a saved local copy, returns 1.
                if (send && Post(body)) return 0;
                try
                {
                    Directory.CreateDirectory(args[3]);
                    // The file name uses local time to the second. The file holds the event JSON,
                    // then a blank line, then the scrubbed log.
                    File.WriteAllText(Path.Combine(args[3], "install-report-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".json"), json + "\n\n" + log, new UTF8Encoding(false));
                }
                catch { }
                return 1;
            }
            catch { return 1; }
            finally { watchdog.Dispose(); }
        }

        static bool Post(byte[] body)
        {
            try
            {
                // OR-ing the flags adds TLS 1.1 and 1.2 to the protocols already enabled.
                try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12; } catch { }
                var req = (HttpWebRequest)WebRequest.Create(ReportCore.EnvelopeUrl);
                req.Method = "POST"; req.Timeout = 15000; req.ReadWriteTimeout = 15000;
                req.ContentType = "application/x-sentry-envelope"; req.UserAgent = "dralerel-setup/1.0";
                req.Headers["X-Sentry-Auth"] = "Sentry sentry_version=7, sentry_key=" + ReportCore.PublicKey + ", sentry_client=dralerel-setup/1.0";
                req.ContentLength = body.Length;
                using (var s = req.GetRequestStream()) s.Write(body, 0, body.Length);
                // A 2xx status returns true. GetResponse throws on error statuses and timeouts,
                // and the outer catch turns those into false.
                using (var resp = (HttpWebResponse)req.GetResponse()) return (int)resp.StatusCode >= 200 && (int)resp.StatusCode < 300;
            }
            catch { return false; }
        }

        static WindowsInfo ReadWindows()
        {
            var win = new WindowsInfo { Bits = Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit" };
            try
            {
                // On a 64-bit OS the 64-bit view is requested explicitly, so a 32-bit process
                // reads the real key and not a redirected one.
                using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Default))
                using (var key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    if (key != null)
                    {
                        win.Name = Convert.ToString(key.GetValue("ProductName", ""));
                        win.Edition = Convert.ToString(key.GetValue("EditionID", ""));
                        // When DisplayVersion is absent the value falls back to ReleaseId, and
                        // then to an empty string.
                        win.DisplayVersion = Convert.ToString(key.GetValue("DisplayVersion", key.GetValue("ReleaseId", "")));
                        string build = Convert.ToString(key.GetValue("CurrentBuildNumber", key.GetValue("CurrentBuild", "")));
                        object ubr = key.GetValue("UBR");
                        // The update revision is appended when present, so build "19045" with UBR
                        // 3803 becomes "19045.3803".
                        win.Build = build + (ubr != null ? "." + ubr : "");
                        object maj = key.GetValue("CurrentMajorVersionNumber"), min = key.GetValue("CurrentMinorVersionNumber");
                        // With major and minor numbers present this yields, say, "10.0.19045".
                        // Otherwise it falls back to CurrentVersion plus the build, such as
                        // "6.1.7601".
                        win.Version = maj != null ? maj + "." + min + "." + build : Convert.ToString(key.GetValue("CurrentVersion", "")) + "." + build;
                        // For builds 22000 and above, the code changes a product name that reads
                        // "Windows 10" to "Windows 11".
                        int bn; if (int.TryParse(build, out bn) && bn >= 22000) win.Name = win.Name.Replace("Windows 10", "Windows 11");
                    }
                }
            }
            catch { }
            return win;
        }
    }
}
