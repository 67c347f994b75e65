/*
 * Diagnostic events for the crash-report server: named events with a message and details (a scan
 * category that was not checked, a screen that rebuilt in a loop, a screen that was slow to show).
 * Sent only while silent bug reporting is on; sending never throws into the caller.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using SharpRaven;
using SharpRaven.Data;
using Services.Definitions;
using Services.Infrastructure;
using Services.Settings;

namespace Services.Utils
{
    public static class Telemetry
    {
        private static readonly ConcurrentDictionary<string, DateTime> Opening = new ConcurrentDictionary<string, DateTime>();
        private static RavenClient _client;

        /// <summary>A screen that takes this long to show is reported.</summary>
        public static readonly TimeSpan SlowScreen = TimeSpan.FromSeconds(3);

        public static void Init(string dsn)
        {
            try
            {
                _client = new RavenClient(dsn) { Release = Constants.AppVersion, Logger = Constants.FennoLinAppName + ".telemetry" };
            }
            catch (Exception)
            {
                _client = null;
            }
        }

        /// <summary>
        /// Sends one event. category is either a category name or a dictionary of details; the
        /// fingerprint groups events that are the same problem.
        /// </summary>
        public static void Event(string name, string message, object category, string fingerprint = null)
        {
            var client = _client;
            if (client == null || !Allowed())
                return;
            try
            {
                var tags = new Dictionary<string, string> { { "event", name ?? "" } };
                if (category is string text) tags["category"] = text;
                if (!string.IsNullOrEmpty(fingerprint)) tags["fingerprint"] = fingerprint;
                client.Capture(new SentryEvent(new SentryMessage(message ?? name))
                {
                    Level = ErrorLevel.Info,
                    Tags = tags,
                    Extra = category is string ? null : category
                });
            }
            catch (Exception)
            {
            }
        }

        public static void ScreenOpening(string key)
        {
            if (key != null) Opening[key] = DateTime.UtcNow;
        }

        /// <summary>Reports the screen when it took SlowScreen or longer from the request to shown.</summary>
        public static void ScreenShown(string key, Stopwatch clock)
        {
            DateTime ignored;
            if (key != null) Opening.TryRemove(key, out ignored);
            if (clock == null || clock.Elapsed < SlowScreen)
                return;
            Event("screen_slow", "Screen '" + key + "' took " + Math.Round(clock.Elapsed.TotalSeconds, 1) + " s to show", "ui", "screen_slow:" + key);
        }

        private static bool Allowed()
        {
            try { return ProductKey.ToBool(ProductKey.Read(CrashReporter.SilentBugReportingValue), true); }
            catch (Exception) { return false; }
        }
    }
}
