/* The running processes of this Windows session, through System.Diagnostics.Process. */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Services.SoftwareUpdater
{
    public class WindowsProgramProcesses : IProgramProcesses
    {
        public List<ProgramProcess> List()
        {
            var list = new List<ProgramProcess>();
            foreach (var p in Process.GetProcesses())
                using (p)
                {
                    string path = null;
                    try { path = p.MainModule?.FileName; } catch (Exception) { }
                    list.Add(new ProgramProcess { Pid = p.Id, Name = p.ProcessName, Path = path });
                }
            return list;
        }

        public bool CloseMainWindow(int pid)
        {
            try
            {
                using (var p = Process.GetProcessById(pid)) return p.CloseMainWindow();
            }
            catch (ArgumentException) { return false; }
        }

        public void Kill(int pid)
        {
            try
            {
                using (var p = Process.GetProcessById(pid)) p.Kill();
            }
            catch (ArgumentException) { }
        }

        public bool IsRunning(int pid)
        {
            try
            {
                using (var p = Process.GetProcessById(pid)) return !p.HasExited;
            }
            catch (Exception) { return false; }
        }
    }
}
