/*
 * The problems the setup noted during the last install (files it found in use), read from
 * install-problems.txt in the all-users data folder. Each version of the note is handed out once
 * per user: its time is kept in the per-user data folder.
 */
using System;
using System.IO;
using Services.Definitions;

namespace Services.Startup
{
    public static class InstallProblems
    {
        public static string NoteFile
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Constants.APP_DATA_FOLDER, "install-problems.txt"); }
        }

        public static string SeenFile
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Constants.APP_DATA_FOLDER, "install-problems.seen"); }
        }

        /// <summary>The note's text when it is new since the last call, else null.</summary>
        public static string TakeNew()
        {
            if (!File.Exists(NoteFile)) return null;
            var stamp = File.GetLastWriteTimeUtc(NoteFile).Ticks.ToString();
            if (File.Exists(SeenFile) && File.ReadAllText(SeenFile).Trim() == stamp) return null;

            var text = File.ReadAllText(NoteFile).Trim();
            Directory.CreateDirectory(Path.GetDirectoryName(SeenFile));
            File.WriteAllText(SeenFile, stamp);
            return text.Length == 0 ? null : text;
        }
    }
}
