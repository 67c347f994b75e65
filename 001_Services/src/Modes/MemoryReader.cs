/* Memory figures for the low-memory watch and the memory screen: the load (GlobalMemoryStatusEx), the paging rate, and the programs by memory. */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using Services.BackgroundApps;
using Services.HardwareMonitor;

namespace Services.Modes
{
    public class MemoryAppRow
    {
        public string Name { get; set; }
        public string ExePath { get; set; }
        public double WorkingSetMB { get; set; }
        public double Processes { get; set; }
        public bool Sleeping { get; set; }
    }

    public class MemoryReader : IDisposable
    {
        private PerformanceCounter _pagesIn;

        /// <summary>Memory load in percent, total and available physical bytes; null when Windows does not answer.</summary>
        public static Tuple<int, ulong, ulong> Status()
        {
            var m = new HardwareMonitorService.MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf(typeof(HardwareMonitorService.MEMORYSTATUSEX)) };
            try { if (!HardwareMonitorService.GlobalMemoryStatusEx(ref m)) return null; }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException) { return null; }
            return Tuple.Create((int)m.dwMemoryLoad, m.ullTotalPhys, m.ullAvailPhys);
        }

        /// <summary>Pages read from disk per second; null when the counter cannot be read.</summary>
        public float? PagesInPerSec()
        {
            try
            {
                if (_pagesIn == null) _pagesIn = new PerformanceCounter("Memory", "Pages Input/sec");
                return _pagesIn.NextValue();
            }
            catch (Exception) { return null; }
        }

        /// <summary>The running programs, largest memory first.</summary>
        public static List<MemoryAppRow> Rows()
        {
            return new BackgroundAppsService().List(false).OrderByDescending(a => a.MemoryMB)
                .Select(a => new MemoryAppRow { Name = a.Name, ExePath = a.ExePath, WorkingSetMB = a.MemoryMB, Processes = a.Pids.Count, Sleeping = a.Sleeping }).ToList();
        }

        public void Dispose()
        {
            _pagesIn?.Dispose();
        }
    }
}
