/*
 * The trail of update decisions: each line goes to the program's log and to update.log in the
 * product's data folder, so a silent update run can be followed afterwards.
 */
using System;
using System.IO;
using Services.Definitions;
using Services.Interfaces;

namespace Services.AppUpdate
{
    public static class UpdateDecision
    {
        const long MaxLogBytes = 256 * 1024;

        public static string LogFile
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Constants.APP_DATA_FOLDER, "update.log"); }
        }

        public static void Log(ILog logger, string message)
        {
            logger?.Info("[Update] " + message);
            try
            {
                var file = LogFile;
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                // A full trail starts again rather than growing without end.
                if (File.Exists(file) && new FileInfo(file).Length > MaxLogBytes) File.Delete(file);
                File.AppendAllText(file, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine);
            }
            catch (Exception) { }
        }
    }
}
