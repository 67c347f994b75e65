/*
 * Files a spyware finding should be checked before removing: Windows' own files, whose removal
 * can stop the system from starting. Such detections are recorded, one JSON line each, in the
 * data folder so that a report can tell the definitions' makers of a likely false alarm.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Services.Reputation;

namespace Services.Antispyware
{
    public static class ProtectedFiles
    {
        /// <summary>Why the file should not be removed without a look; null when nothing speaks against it.</summary>
        public static string Reason(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            if (string.IsNullOrEmpty(windows)) return null;
            try
            {
                var full = Path.GetFullPath(path);
                if (full.StartsWith(windows.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase))
                    return "Windows system file";
            }
            catch (Exception) { }
            return null;
        }

        public static string ReportFile { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DraleRel", "ProtectedDetections.log");

        /// <summary>Records a detection on a protected file with the reason it was not removed.</summary>
        public static void Report(DetectionRef detection, string reason)
        {
            if (detection == null) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ReportFile));
                File.AppendAllText(ReportFile, JsonConvert.SerializeObject(new
                {
                    WhenUtc = DateTime.UtcNow, detection.Name, detection.Path, detection.Md5, detection.Sha256, detection.Source, Reason = reason
                }) + Environment.NewLine);
            }
            catch (Exception) { }
        }
    }
}
