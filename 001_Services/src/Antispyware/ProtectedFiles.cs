/*
 * Files a spyware finding should be checked before removing: Windows' own files, whose removal
 * can stop the system from starting.
 */
using System;
using System.IO;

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
    }
}
