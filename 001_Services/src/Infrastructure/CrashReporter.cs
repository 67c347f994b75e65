/* Sends unexpected exceptions to the crash-report server (a Sentry DSN) through SharpRaven.
   Report sends only while the user's "silent bug reporting" setting is on; ReportIgnoreSettings
   always sends. Reporting never throws into its caller: a missing or bad DSN, or a send that
   fails, only leaves the report unsent. */
using System;
using System.Collections;
using SharpRaven;
using SharpRaven.Data;
using Services.Definitions;
using Services.Settings;

namespace Services.Infrastructure
{
    public static class CrashReporter
    {
        public const string SilentBugReportingValue = "IsSilentBugReportingEnabled";

        private static RavenClient _client;

        /// <summary>The id the server gave the last report, null when it was not sent.</summary>
        public static string LastEventId { get; private set; }

        public static void Init(string dsn)
        {
            try
            {
                _client = new RavenClient(dsn)
                {
                    Release = Constants.AppVersion,
                    Logger = Constants.FennoLinAppName
                };
            }
            catch (Exception)
            {
                _client = null;
            }
        }

        public static void Report(Exception exception, ErrorLevel level)
        {
            bool allowed;
            try { allowed = ProductKey.ToBool(ProductKey.Read(SilentBugReportingValue), true); }
            catch (Exception) { allowed = false; }
            if (allowed)
                Send(exception, level);
            else
                LastEventId = null;
        }

        public static void ReportIgnoreSettings(Exception exception, ErrorLevel level)
        {
            Send(exception, level);
        }

        private static void Send(Exception exception, ErrorLevel level)
        {
            LastEventId = null;
            var client = _client;
            if (client == null || exception == null)
                return;
            try
            {
                var sentryEvent = new SentryEvent(exception) { Level = level };
                sentryEvent.Tags["os"] = Environment.OSVersion.ToString();
                sentryEvent.Tags["process"] = AppDomain.CurrentDomain.FriendlyName;
                foreach (DictionaryEntry entry in exception.Data)
                    sentryEvent.Tags[Convert.ToString(entry.Key)] = Convert.ToString(entry.Value);
                LastEventId = client.Capture(sentryEvent);
            }
            catch (Exception)
            {
            }
        }
    }
}
