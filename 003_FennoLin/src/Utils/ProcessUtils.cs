/* Process helpers of the main program: whether another copy of it runs for this user's session. */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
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
    }
}
