/*
 * Entry point that hands a single FennoLinUninstaller instance to the service control manager
 * through ServiceBase.Run, which blocks until the service stops.
 */
using System.Runtime.InteropServices;
using System.ServiceProcess;

namespace SydeFen
{
    static class Program
    {
        [DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        static extern bool AllocConsole();
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            ServiceBase.Run(new ServiceBase[]
            {
                new FennoLinUninstaller()
            });
        }

    }
}
