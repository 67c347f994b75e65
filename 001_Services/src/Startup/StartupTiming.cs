/*
 * The startup timing log: labelled points and slow constructors, each written as its time since
 * the process started, into startup-timing.log in the per-user data folder. It records only during
 * the first ActiveFor of a process; the file is started afresh by each process.
 */
using System;
using System.Diagnostics;
using System.IO;
using Services.Definitions;

namespace Services.Startup
{
    public static class StartupTiming
    {
        public static readonly TimeSpan ActiveFor = TimeSpan.FromMinutes(2);

        /// <summary>A constructor whose own time is below this is not written.</summary>
        public const double SlowCreateMs = 5;

        private static readonly object Sync = new object();
        private static readonly DateTime ProcessStartUtc = ReadProcessStart();
        private static bool _fileStarted;

        public static string LogFile
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Constants.APP_DATA_FOLDER, "startup-timing.log"); }
        }

        public static bool Active { get { return DateTime.UtcNow - ProcessStartUtc < ActiveFor; } }

        public static void Mark(string label)
        {
            MarkAt(label, DateTime.UtcNow);
        }

        /// <summary>A point taken earlier, given as a UTC time.</summary>
        public static void MarkAt(string label, DateTime utc)
        {
            if (!Active) return;
            Append(string.Format("{0,8:0} ms  {1}", (utc - ProcessStartUtc).TotalMilliseconds, label));
        }

        /// <summary>A component created by the container: total includes what it created in turn, own does not.</summary>
        public static void Created(string type, double totalMs, double ownMs)
        {
            if (!Active || ownMs < SlowCreateMs) return;
            Append(string.Format("{0,8:0} ms  created {1}: {2:0} ms ({3:0} ms own)", (DateTime.UtcNow - ProcessStartUtc).TotalMilliseconds, type, totalMs, ownMs));
        }

        private static void Append(string line)
        {
            try
            {
                lock (Sync)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(LogFile));
                    if (!_fileStarted)
                    {
                        _fileStarted = true;
                        File.WriteAllText(LogFile, "process " + Process.GetCurrentProcess().Id + " started " + ProcessStartUtc.ToString("o") + Environment.NewLine);
                    }
                    File.AppendAllText(LogFile, line + Environment.NewLine);
                }
            }
            catch (Exception) { }
        }

        private static DateTime ReadProcessStart()
        {
            try { return Process.GetCurrentProcess().StartTime.ToUniversalTime(); }
            catch (Exception) { return DateTime.UtcNow; }
        }
    }
}
