/*
 * The help request: the user's message and email, the app's edition and version, technical
 * details of the PC and a screenshot when chosen. It is shown as text before sending, sent as
 * JSON to the support server, and saved under Documents when it could not be sent.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Services.Definitions;
using Services.Utils;

namespace Services.Support
{
    public static class GetHelpReport
    {
        public const string SupportResource = "/support/v1/request";
        public const string ReportsFolder = "DraleRel Reports";

        private static readonly Regex Email = new Regex(@"^[^@\s]+@[^@\s]+\.[^@\s.]{2,}$", RegexOptions.Compiled);

        /// <summary>Facts about this PC that help support answer; read when made.</summary>
        public class TechnicalDetails
        {
            public TechnicalDetails()
            {
                Windows = Environment.OSVersion.VersionString;
                Is64Bit = Environment.Is64BitOperatingSystem;
                Framework = Environment.Version.ToString();
                Language = CultureInfo.CurrentUICulture.Name;
                Processors = Environment.ProcessorCount;
            }

            public string Windows { get; set; }
            public bool Is64Bit { get; set; }
            public string Framework { get; set; }
            public string Language { get; set; }
            public int Processors { get; set; }
        }

        public class Payload
        {
            public string Message { get; set; }
            public string Email { get; set; }
            public string Edition { get; set; }
            public string Version { get; set; }
            public string Commit { get; set; }
            public TechnicalDetails Details { get; set; }
            public byte[] Screenshot { get; set; }
            public DateTime CreatedUtc { get; set; }
        }

        /// <summary>Details and screenshot are left out when null.</summary>
        public static Payload Build(string message, string email, bool pro, string version, string commit, TechnicalDetails details, byte[] screenshotPng)
        {
            return new Payload
            {
                Message = (message ?? "").Trim(), Email = (email ?? "").Trim(), Edition = pro ? "Pro" : "Free", Version = version, Commit = commit,
                Details = details, Screenshot = screenshotPng, CreatedUtc = DateTime.UtcNow
            };
        }

        public static bool IsValidEmail(string email)
        {
            return email != null && Email.IsMatch(email.Trim());
        }

        /// <summary>The report as the user sees it before sending, and as it is saved.</summary>
        public static string PreviewText(Payload p)
        {
            var text = new StringBuilder();
            text.AppendLine(p.Message).AppendLine();
            text.AppendLine("Email: " + p.Email);
            text.AppendLine("Version: " + VersionLine(p.Edition == "Pro", p.Version, p.Commit));
            if (p.Details != null)
            {
                text.AppendLine("Windows: " + p.Details.Windows + (p.Details.Is64Bit ? " (64-bit)" : " (32-bit)"));
                text.AppendLine(".NET: " + p.Details.Framework);
                text.AppendLine("Language: " + p.Details.Language);
                text.AppendLine("Processors: " + p.Details.Processors);
            }
            if (p.Screenshot != null) text.AppendLine("Screenshot: " + (p.Screenshot.Length + 1023) / 1024 + " KB");
            return text.ToString();
        }

        public static JObject ToJson(Payload p)
        {
            var json = JObject.FromObject(p);
            json["Screenshot"] = p.Screenshot == null ? null : Convert.ToBase64String(p.Screenshot);
            return json;
        }

        /// <summary>Posts the report to the support server; false when it was not taken.</summary>
        public static bool Send(JObject json)
        {
            try
            {
                WeeklyReport.Post(Constants.FENNOLIN_API + SupportResource, json, null);
                return true;
            }
            catch (Exception e) when (e is WebException || e is IOException || e is NotSupportedException || e is UriFormatException)
            {
                return false;
            }
        }

        /// <summary>Writes the report as text (and the screenshot beside it) into the folder, Documents\DraleRel Reports by default; gives the text file.</summary>
        public static string SaveLocally(Payload p, string folder)
        {
            folder = folder ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), ReportsFolder);
            Directory.CreateDirectory(folder);
            var name = "Help request " + p.CreatedUtc.ToLocalTime().ToString("yyyy-MM-dd HHmmss", CultureInfo.InvariantCulture);
            var file = Path.Combine(folder, name + ".txt");
            File.WriteAllText(file, PreviewText(p));
            if (p.Screenshot != null) File.WriteAllBytes(Path.Combine(folder, name + ".png"), p.Screenshot);
            return file;
        }

        /// <summary>"DraleRel Pro 5.4.0.1", with the build's short commit when known.</summary>
        public static string VersionLine(bool pro, string version, string commit)
        {
            var line = Constants.FennoLinAppName + (pro ? " Pro " : " Free ") + version;
            if (!string.IsNullOrEmpty(commit)) line += " (" + (commit.Length > 7 ? commit.Substring(0, 7) : commit) + ")";
            return line;
        }
    }
}
