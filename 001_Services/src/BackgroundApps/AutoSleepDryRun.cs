/*
 * Auto-Sleep's dry run: while the product's registry key holds AutoSleepDryRun = 1, every decision
 * Auto-Sleep would take is written as one line to autosleep-dryrun.log in the logs folder instead
 * of being carried out.
 */
using System;
using System.Globalization;
using System.IO;
using Services.Utils;

namespace Services.BackgroundApps
{
    public static class AutoSleepDryRun
    {
        public const string ValueName = "AutoSleepDryRun";
        static readonly object _lock = new object();

        public static bool IsOn => AutoSleepSetting.Flag(ValueName);

        public static string LogPath => Path.Combine(FileUtils.GetLogsFolder(), "autosleep-dryrun.log");

        /// <summary>"time  kind  name (exe)  reason"; a write that fails is dropped.</summary>
        public static void Write(object app, object kind, object reason, DateTime utc)
        {
            var bg = app as BackgroundApp;
            var what = bg != null ? bg.Name + " (" + bg.ExePath + ")" : Convert.ToString(app, CultureInfo.InvariantCulture);
            var line = utc.ToString("o", CultureInfo.InvariantCulture) + "\t" + kind + "\t" + what + "\t" + reason + Environment.NewLine;
            try
            {
                lock (_lock)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(LogPath));
                    File.AppendAllText(LogPath, line);
                }
            }
            catch (Exception) { }
        }
    }
}
