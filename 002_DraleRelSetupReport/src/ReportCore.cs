/*
 * Turns an installer's key=value facts text and its log into a scrubbed error event, then packs it
 * into an upload body. ParseFacts and LastRun cut the raw inputs down, and Scrub strips personal
 * details from them. BuildEvent assembles the event JSON by hand using J and Obj. BuildEnvelope
 * wraps that JSON, with the log as a text attachment, into one newline-delimited byte body. Every
 * method is static and keeps no state, so the only order that matters is that callers scrub text
 * before building, because the builders copy text into the output unchanged.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Globalization;

namespace DraleRel.SetupReport
{
    public static class ReportCore
    {
        /// <summary>
        /// BuildEnvelope writes this value into the envelope header, while Program.Post sends to
        /// EnvelopeUrl using PublicKey, so all three must name the same project.
        /// </summary>
        public const string Dsn = "https://PUBLIC_KEY@ORG_ID.ingest.us.sentry.io/PROJECT_ID";
        public static readonly string EnvelopeUrl = Services.Definitions.ServerSetting.At("https://ORG_ID.ingest.us.sentry.io/api/PROJECT_ID/envelope/");
        public const string PublicKey = "PUBLIC_KEY";
        /// <summary>
        /// Caps how many log lines LastRun keeps, and BuildEvent also uses it as a character limit
        /// for several tag and fingerprint values.
        /// </summary>
        public const int MaxLogLines = 200;

        /// <summary>
        /// Builds a case-insensitive map from "key=value" lines, trimming both sides, so a line
        /// such as "Step = Copy files\r" yields key "step" with value "Copy files".
        /// </summary>
        public static Dictionary<string, string> ParseFacts(string text)
        {
            var d = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
            // A null input is treated as empty, so callers always get a dictionary back, possibly
            // with no entries.
            foreach (string raw in (text ?? "").Split('\n'))
            {
                string line = raw.TrimEnd('\r');
                int eq = line.IndexOf('=');
                // A check of eq > 0 skips lines that have no '=' or start with one. A repeated key
                // keeps its last value.
                if (eq > 0) d[line.Substring(0, eq).Trim().ToLowerInvariant()] = line.Substring(eq + 1).Trim();
            }
            return d;
        }

        /// <summary>
        /// Replaces personal details with fixed markers, and the order of the steps matters. The
        /// profile path goes first, so a full profile prefix becomes %USERPROFILE% before the
        /// generic Users-folder pattern can cut it apart.
        /// </summary>
        public static string Scrub(string text, string userName, string machineName, string userProfile)
        {
            if (string.IsNullOrEmpty(text)) return text ?? "";
            string s = text;
            // Requiring a length above 3 skips a bare drive root such as "C:\", which would
            // otherwise blank out every path on that drive.
            if (!string.IsNullOrEmpty(userProfile) && userProfile.Length > 3)
                s = Regex.Replace(s, Regex.Escape(userProfile.TrimEnd('\\')), "%USERPROFILE%", RegexOptions.IgnoreCase);
            // Masks only the folder name after Users or Documents and Settings, so
            // "C:\Users\someone\AppData" becomes "C:\Users\<user>\AppData". The shared folders
            // Public, Default and All Users are left as they are.
            s = Regex.Replace(s, @"(?i)(\b[A-Z]:\\(?:Users|Documents and Settings)\\)(?!Public\\|Default\\|All Users\\)[^\\/\r\n""<>|:*?]+", "$1<user>");
            s = Regex.Replace(s, @"[A-Za-z0-9._%+\-]+@[A-Za-z0-9.\-]+\.[A-Za-z]{2,}", "<email>");
            // The lookarounds demand a non-alphanumeric boundary, so a machine named "PC1" is
            // masked on its own but left inside "PC12". Names shorter than two characters are
            // skipped.
            if (!string.IsNullOrEmpty(machineName) && machineName.Length >= 2)
                s = Regex.Replace(s, @"(?<![A-Za-z0-9])" + Regex.Escape(machineName) + @"(?![A-Za-z0-9])", "<pc>", RegexOptions.IgnoreCase);
            if (!string.IsNullOrEmpty(userName) && userName.Length >= 2)
                s = Regex.Replace(s, @"(?<![A-Za-z0-9])" + Regex.Escape(userName) + @"(?![A-Za-z0-9])", "<user>", RegexOptions.IgnoreCase);
            return s;
        }

        /// <summary>
        /// Returns only the log of the most recent run: the text from the last line that starts
        /// with "====" or contains "---- update" through to the end. With no such marker it returns
        /// the whole log, capped either way.
        /// </summary>
        public static string LastRun(string log)
        {
            if (string.IsNullOrEmpty(log)) return "";
            string[] lines = log.Replace("\r\n", "\n").Split('\n');
            int start = 0;
            for (int i = lines.Length - 1; i >= 0; i--)
            {
                if (lines[i].StartsWith("====", System.StringComparison.Ordinal) || lines[i].Contains("---- update"))
                { start = i; break; }
            }
            // If the marker is at index 100 of 500 lines, the 400 remaining lines exceed 200, so
            // start moves to 300 and only the last 200 lines are kept.
            if (lines.Length - start > MaxLogLines) start = lines.Length - MaxLogLines;
            var sb = new StringBuilder();
            for (int i = start; i < lines.Length; i++)
            {
                // A log that ends with a newline splits into a final empty element, and skipping
                // it here avoids adding an extra blank line.
                if (lines[i].Length == 0 && i == lines.Length - 1) break;
                sb.Append(lines[i]).Append('\n');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Produces a quoted JSON string literal, and a null input yields the bare token null
        /// rather than a quoted string.
        /// </summary>
        public static string J(string s)
        {
            if (s == null) return "null";
            var b = new StringBuilder("\"");
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': b.Append("\\\""); break;
                    case '\\': b.Append("\\\\"); break;
                    case '\n': b.Append("\\n"); break;
                    case '\r': b.Append("\\r"); break;
                    case '\t': b.Append("\\t"); break;
                    default:
                        if (c < 0x20) b.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else b.Append(c);
                        break;
                }
            }
            return b.Append('"').ToString();
        }

        static string Get(Dictionary<string, string> f, string k)
        {
            string v; return f.TryGetValue(k, out v) ? v : "";
        }

        /// <summary>
        /// Entries with null or empty values are dropped, so facts that are missing or blank leave
        /// no key in the JSON object.
        /// </summary>
        static string Obj(IEnumerable<KeyValuePair<string, string>> kv)
        {
            var b = new StringBuilder("{");
            bool first = true;
            foreach (var p in kv)
            {
                if (string.IsNullOrEmpty(p.Value)) continue;
                if (!first) b.Append(','); first = false;
                b.Append(J(p.Key)).Append(':').Append(J(p.Value));
            }
            return b.Append('}').ToString();
        }

        /// <summary>
        /// Builds the whole event as one JSON string, drawing message, tags, fingerprint and extra
        /// data from the facts and the OS block from win. The last 100 non-blank log lines become
        /// breadcrumbs.
        /// </summary>
        public static string BuildEvent(Dictionary<string, string> facts, WindowsInfo win, string log, string eventId, DateTime utc)
        {
            string installer = Get(facts, "installer");
            string version = Get(facts, "version");
            string step = Get(facts, "step");
            string err = Get(facts, "error");
            // The event is marked "test" when the installer name contains "-TEST-" in any case or
            // the test fact is exactly "1". Otherwise it is "production".
            string env = installer.IndexOf("-TEST-", System.StringComparison.OrdinalIgnoreCase) >= 0
                         || Get(facts, "test") == "1" ? "test" : "production";
            // fingerprint: step + error with paths and digits stripped
            string errNorm = Regex.Replace(err, @"(?i)[a-z]:\\[^\s:]*\\|\d+", "").Trim();
            // Through errNorm, an error such as "Access denied C:\Temp\x\a.dll (5)" becomes
            // "Access denied a.dll ()". Failures that differ only in folders or numbers therefore
            // share a fingerprint.
            string msg = "Setup failed" + (step.Length > 0 ? " at \"" + step + "\"" : "") + (err.Length > 0 ? ": " + err : "");

            // A mode that starts with "upgrade" maps to "upgrade" and any other non-empty mode
            // maps to "fresh". An empty mode yields an empty value, which Obj then leaves out.
            var tags = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("setup.kind", Get(facts, "kind")),
                new KeyValuePair<string, string>("setup.mode", Get(facts, "mode").StartsWith("upgrade", System.StringComparison.OrdinalIgnoreCase) ? "upgrade" : (Get(facts, "mode").Length > 0 ? "fresh" : "")),
                new KeyValuePair<string, string>("setup.silent", Get(facts, "silent")),
                new KeyValuePair<string, string>("failed.step", Trunc(step, MaxLogLines)),
                new KeyValuePair<string, string>("locking.process", Trunc(Get(facts, "locker"), MaxLogLines)),
                new KeyValuePair<string, string>("os.edition", win.Edition),
                new KeyValuePair<string, string>("os.build", win.Build),
            };
            var extra = new List<KeyValuePair<string, string>>();
            // Every parsed fact is copied into extra as it stands, and the combined Windows
            // description is added after them.
            foreach (var p in facts) extra.Add(new KeyValuePair<string, string>(p.Key, p.Value));
            extra.Add(new KeyValuePair<string, string>("windows", win.ToString()));

            var crumbs = new StringBuilder("[");
            string[] lines = log.Split('\n');
            int n = 0;
            // Only the last 100 split lines are considered, blank ones are skipped, and each
            // breadcrumb message is cut to 500 characters.
            for (int i = Math.Max(0, lines.Length - 100); i < lines.Length; i++)
            {
                if (lines[i].Trim().Length == 0) continue;
                if (n++ > 0) crumbs.Append(',');
                crumbs.Append("{\"category\":\"setup-log\",\"level\":\"info\",\"message\":").Append(J(Trunc(lines[i], 500))).Append('}');
            }
            crumbs.Append(']');

            // Unix time in seconds with three decimals, so 1.5 seconds after the epoch becomes
            // "1.500". The subtraction ignores DateTime.Kind, so utc must already be UTC.
            string ts = (utc - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds.ToString("0.000", CultureInfo.InvariantCulture);

            var e = new StringBuilder("{");
            e.Append("\"event_id\":").Append(J(eventId));
            e.Append(",\"timestamp\":").Append(ts);
            e.Append(",\"platform\":\"native\",\"level\":\"error\",\"logger\":\"dralerel-setup\"");
            e.Append(",\"release\":").Append(J("dralerel-setup@" + version));
            e.Append(",\"environment\":").Append(J(env));
            e.Append(",\"message\":{\"formatted\":").Append(J(Trunc(msg, 1000))).Append('}');
            e.Append(",\"fingerprint\":[\"setup-failed\",").Append(J(step)).Append(',').Append(J(Trunc(errNorm, MaxLogLines))).Append(']');
            e.Append(",\"tags\":").Append(Obj(tags));
            e.Append(",\"contexts\":{\"os\":{\"type\":\"os\",\"name\":\"Windows\",\"version\":")
             .Append(J(win.Version)).Append(",\"build\":").Append(J(win.Build))
             .Append(",\"kernel_version\":").Append(J(win.ToString())).Append("}}");
            e.Append(",\"extra\":").Append(Obj(extra));
            e.Append(",\"breadcrumbs\":{\"values\":").Append(crumbs).Append('}');
            e.Append('}');
            return e.ToString();
        }

        /// <summary>
        /// Lays out the envelope as a header line, an event item header and its JSON, then an
        /// attachment item header and the log bytes. The pieces are separated by newlines.
        /// </summary>
        public static byte[] BuildEnvelope(string eventJson, string eventId, string log)
        {
            // UTF-8 without a byte order mark keeps the declared lengths exactly equal to the
            // bytes written.
            var utf8 = new UTF8Encoding(false);
            byte[] ev = utf8.GetBytes(eventJson);
            byte[] lg = utf8.GetBytes(log ?? "");
            var ms = new MemoryStream();
            Action<string> wl = s => { byte[] b = utf8.GetBytes(s); ms.Write(b, 0, b.Length); };
            wl("{\"event_id\":" + J(eventId) + ",\"dsn\":" + J(Dsn) + "}\n");
            // The length counts UTF-8 bytes, not characters, so each "é" in the JSON counts as 2.
            wl("{\"type\":\"event\",\"length\":" + ev.Length + ",\"content_type\":\"application/json\"}\n");
            ms.Write(ev, 0, ev.Length);
            // The leading newline ends the event payload before the next item header begins.
            wl("\n{\"type\":\"attachment\",\"length\":" + lg.Length + ",\"filename\":\"install-log.txt\",\"content_type\":\"text/plain\"}\n");
            ms.Write(lg, 0, lg.Length);
            wl("\n");
            return ms.ToArray();
        }

        /// <summary>
        /// Null becomes "", and a cut string gains "...", so the result can be up to max + 3
        /// characters long.
        /// </summary>
        public static string Trunc(string s, int max) { s = s ?? ""; return s.Length <= max ? s : s.Substring(0, max) + "..."; }
    }
}
