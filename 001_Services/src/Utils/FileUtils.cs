/*
 * File and folder helpers shared by the programs: the logs folder, paths beside the running
 * program, and file sizes.
 */
using System;
using System.IO;
using System.Linq;

namespace Services.Utils
{
    public static class FileUtils
    {
        /// <summary>When set, GetLogsFolder returns this folder instead of the shared one.</summary>
        public static string LogsFolderOverride { get; set; }

        /// <summary>ProgramData\DraleRel\logs (or the override), created when missing.</summary>
        public static string GetLogsFolder()
        {
            var folder = !string.IsNullOrEmpty(LogsFolderOverride)
                ? LogsFolderOverride
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Definitions.Constants.APP_DATA_FOLDER, "logs");
            try
            {
                if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
            }
            catch (Exception) { }
            return folder;
        }

        /// <summary>The full path of a file in the folder the running program was started from.</summary>
        public static string GetPathOfFileInSameDirectory(string fileName)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName);
        }

        /// <summary>Size in bytes of a file, or of everything under a folder; -1 when it cannot be read.</summary>
        public static long GetFileSize(string path)
        {
            try
            {
                if (File.Exists(path)) return new FileInfo(path).Length;
                if (Directory.Exists(path))
                    return new DirectoryInfo(path).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
            }
            catch (Exception) { }
            return -1;
        }
    }
}
