/* Process helpers of the main program (also built into the updater): whether another copy of it runs for this
   user's session, and opening a web page in the default browser. */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using Services.Definitions;

namespace FennoLin.Utils
{
    public class ProcessUtils
    {
        /// <summary>True when a process of the main program's file name other than this one runs.</summary>
        public static bool IsFennoLinRunning()
        {
            var name = Path.GetFileNameWithoutExtension(Constants.FennoLinAppFileName);
            using (var current = Process.GetCurrentProcess())
            {
                var others = Process.GetProcessesByName(name);
                try
                {
                    return others.Any(p => p.Id != current.Id && p.SessionId == current.SessionId);
                }
                finally
                {
                    foreach (var p in others) p.Dispose();
                }
            }
        }

        /// <summary>Opens the url in the default browser; when that fails (and retries are allowed, also through
        /// explorer), tells the user where to go with the message.</summary>
        public static void StartDownloadBrowser(string url, string message = null, bool isNoAttempts = false)
        {
            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                return;
            }
            catch (Exception)
            {
            }
            if (!isNoAttempts)
            {
                try
                {
                    Process.Start("explorer.exe", "\"" + url + "\"");
                    return;
                }
                catch (Exception)
                {
                }
            }
            if (!string.IsNullOrEmpty(message))
                MessageBox.Show(message);
        }
    }
}
