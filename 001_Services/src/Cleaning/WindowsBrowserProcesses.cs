/*
 * The real process list behind IBrowserProcesses: System.Diagnostics.Process for the processes of
 * this session, their parent ids as Windows records them, and CloseMainWindow to ask one to close.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Services.Utils;

namespace Services.Cleaning
{
    public class WindowsBrowserProcesses : IBrowserProcesses
    {
        public List<BrowserProcess> List(string processName)
        {
            var found = new List<BrowserProcess>();
            int session;
            using (var self = Process.GetCurrentProcess()) session = self.SessionId;
            foreach (var p in Process.GetProcessesByName(processName))
            {
                try
                {
                    if (p.SessionId != session) continue;
                    found.Add(new BrowserProcess { Id = p.Id, ParentId = ParentProcess.ParentId(p.Id), HasWindow = p.MainWindowHandle != IntPtr.Zero });
                }
                catch (Exception)
                {
                    // the process ended while it was read
                }
                finally
                {
                    p.Dispose();
                }
            }
            return found;
        }

        public bool Close(int id)
        {
            try
            {
                using (var p = Process.GetProcessById(id))
                    return p.MainWindowHandle != IntPtr.Zero && p.CloseMainWindow();
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
