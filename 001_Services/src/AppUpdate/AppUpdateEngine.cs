/*
 * Asks the update server for the latest version of the program, decides what to do with it, and
 * downloads its installer. The server answers with JSON: version, installer url, and optionally
 * its SHA-256 and the installer's arguments. An answer without a readable version is not valid.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;
using Services.Definitions;
using Services.Interfaces;

namespace Services.AppUpdate
{
    public class AppUpdateEngine : IAppUpdateEngine
    {
        private readonly ILog _logger;

        public AppUpdateEngine(ILog logger)
        {
            _logger = logger;
        }

        public Version CurrentVersion
        {
            get { return Version.Parse(Constants.AppVersion); }
        }

        /// <summary>Whether the last answer from the server carried a readable version.</summary>
        public bool ValidAnswer { get; private set; }

        /// <summary>The installer url of the last valid answer.</summary>
        public string InstallerUrl { get; private set; }
        public string InstallerSha256 { get; private set; }
        public string InstallerArguments { get; private set; }

        /// <summary>The latest version the server offers; null when it cannot be reached or read.</summary>
        public Version GetLatestVersion()
        {
            ValidAnswer = false;
            string answer;
            try
            {
                answer = UpdateServer.Get(UpdateServer.LatestVersionUrl(), out _);
            }
            catch (Exception e)
            {
                _logger?.Warning("[Update] the update server could not be reached", e);
                return null;
            }
            var latest = ReadAnswer(answer);
            UpdateDecision.Log(_logger, "latest version answer: " + (latest?.ToString() ?? "unreadable"));
            return latest;
        }

        Version ReadAnswer(string answer)
        {
            try
            {
                var json = JObject.Parse(answer);
                Version version;
                if (!Version.TryParse((string)json["version"], out version)) return null;
                InstallerUrl = (string)json["url"];
                InstallerSha256 = (string)json["sha256"];
                InstallerArguments = (string)json["arguments"];
                ValidAnswer = true;
                return version;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Only a version above the installed one is taken: a silent run installs it, otherwise it
        /// is offered. The same, an older or no version leaves the installed one.
        /// </summary>
        public UpdateAction Decide(Version latest, bool silent)
        {
            var current = CurrentVersion;
            UpdateAction action;
            if (latest == null || latest.CompareTo(current) <= 0)
                action = UpdateAction.AlreadyLatest;
            else
                action = silent ? UpdateAction.Install : UpdateAction.Offer;
            UpdateDecision.Log(_logger, "installed " + current + ", offered " + (latest?.ToString() ?? "none") + ": " + action);
            return action;
        }

        /// <summary>
        /// Downloads the installer of the last valid answer into the temp folder and checks its
        /// SHA-256 when the answer gave one. Returns the installer's path.
        /// </summary>
        public string DownloadInstaller(Version version)
        {
            if (string.IsNullOrEmpty(InstallerUrl)) throw new InvalidOperationException("No installer was offered.");
            var dir = Path.Combine(Path.GetTempPath(), Constants.APP_DATA_FOLDER + "Update");
            Directory.CreateDirectory(dir);
            var file = Path.Combine(dir, Constants.FennoLinAppName + "Setup-" + version + ".exe");
            UpdateServer.Download(InstallerUrl, file);
            if (!string.IsNullOrEmpty(InstallerSha256) && !string.Equals(Sha256Of(file), InstallerSha256.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(file);
                throw new InvalidDataException("The downloaded installer does not match the offered one.");
            }
            return file;
        }

        static string Sha256Of(string file)
        {
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(file))
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
        }
    }
}
