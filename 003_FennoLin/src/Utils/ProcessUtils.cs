/* Process helpers of the main program (also built into the updater): whether another copy of it runs for this
   user's session, opening a web page in the default browser, and the open browsers a clean would touch (listed
   for the close-browsers dialog, and closed on its request). */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using Services.Definitions;
using Services.Models;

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
    
        /// <summary>A running browser whose files the clean would touch; MachineErrorTypeName is the part of the
        /// error types' names (lower case) that marks that browser's rows.</summary>
        public class OpenBrowserModel
        {
            public string DisplayName { get; set; }
            public string ProcessName { get; set; }
            public string MachineErrorTypeName { get; set; }
        }

        /// <summary>The browsers whose cache, cookie and history rows the classic scan files, by the prefix of their
        /// error types: FX*, CHR*, OP*, EDGE*.</summary>
        static readonly OpenBrowserModel[] Browsers =
        {
            new OpenBrowserModel { DisplayName = "Mozilla Firefox", ProcessName = "firefox", MachineErrorTypeName = "fx" },
            new OpenBrowserModel { DisplayName = "Google Chrome", ProcessName = "chrome", MachineErrorTypeName = "chr" },
            new OpenBrowserModel { DisplayName = "Opera", ProcessName = "opera", MachineErrorTypeName = "op" },
            new OpenBrowserModel { DisplayName = "Microsoft Edge", ProcessName = "msedge", MachineErrorTypeName = "edge" },
        };

        /// <summary>The running browsers that have a row to fix among the errors, each once.</summary>
        public List<OpenBrowserModel> GetOpenBrowsers(IEnumerable<ErrorModel> errors)
        {
            var running = Services.Cleaning.OpenBrowsers.Running(new Services.Cleaning.WindowsBrowserProcesses(),
                Services.Cleaning.OpenBrowsers.WithCheckedItems((errors ?? Enumerable.Empty<ErrorModel>()).ToList()));
            return Browsers.Where(b => running.Any(r => r.Browser.ProcessName == b.ProcessName)).ToList();
        }

        /// <summary>Asks every process of that name to close its windows; one still running after 5 seconds is ended.</summary>
        public void CloseWebBrowserProcess(string processName)
        {
            foreach (var p in Process.GetProcessesByName(processName))
            {
                try
                {
                    if (p.MainWindowHandle != IntPtr.Zero) p.CloseMainWindow();
                    if (!p.WaitForExit(5000)) p.Kill();
                }
                catch (Exception)
                {
                }
                finally
                {
                    p.Dispose();
                }
            }
        }
    }
}
