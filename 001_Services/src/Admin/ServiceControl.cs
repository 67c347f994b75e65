/*
 * The Windows service control calls the service repair needs: whether a service is installed, its
 * state, start type and program path, and creating, reconfiguring, stopping and starting it. The service
 * list is read through ServiceController and the registry; changes go through sc.exe.
 */
using System;
using System.Diagnostics;
using System.ServiceProcess;
using Microsoft.Win32;

namespace Services.Admin
{
    public class ServiceControl
    {
        public virtual bool Exists(string name)
        {
            try
            {
                using (var sc = new ServiceController(name))
                {
                    var unused = sc.Status;
                    return true;
                }
            }
            catch (InvalidOperationException) { return false; }
        }

        public virtual ServiceControllerStatus Status(string name)
        {
            using (var sc = new ServiceController(name)) return sc.Status;
        }

        /// <summary>The service's ImagePath, without quotes and arguments; null when unreadable.</summary>
        public virtual string ProgramPath(string name)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + name))
            {
                var image = key?.GetValue("ImagePath") as string;
                if (string.IsNullOrWhiteSpace(image)) return null;
                image = Environment.ExpandEnvironmentVariables(image.Trim());
                if (image.StartsWith("\"")) { int end = image.IndexOf('"', 1); return end > 0 ? image.Substring(1, end - 1) : image.Trim('"'); }
                int exe = image.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
                return exe > 0 ? image.Substring(0, exe + 4) : image;
            }
        }

        /// <summary>True when the service is set to Disabled (registry Start value 4).</summary>
        public virtual bool IsDisabled(string name)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + name))
                return key?.GetValue("Start") is int start && start == 4;
        }

        /// <summary>Installs the service as an automatic LocalSystem service running the program.</summary>
        public virtual bool Create(string name, string programPath)
        {
            return Sc("create \"" + name + "\" binPath= \"\\\"" + programPath + "\\\"\" start= auto obj= LocalSystem");
        }

        /// <summary>Points the service at the program and makes it start automatically.</summary>
        public virtual bool Configure(string name, string programPath)
        {
            return Sc("config \"" + name + "\" binPath= \"\\\"" + programPath + "\\\"\" start= auto");
        }

        /// <summary>Starts the service and waits until it runs; false when it did not within the time.</summary>
        public virtual bool Start(string name, TimeSpan wait)
        {
            using (var sc = new ServiceController(name))
            {
                if (sc.Status != ServiceControllerStatus.Running && sc.Status != ServiceControllerStatus.StartPending)
                    sc.Start();
                sc.WaitForStatus(ServiceControllerStatus.Running, wait);
                sc.Refresh();
                return sc.Status == ServiceControllerStatus.Running;
            }
        }

        /// <summary>Stops the service and waits until it has stopped.</summary>
        public virtual bool Stop(string name, TimeSpan wait)
        {
            using (var sc = new ServiceController(name))
            {
                if (sc.Status != ServiceControllerStatus.Stopped && sc.Status != ServiceControllerStatus.StopPending)
                    sc.Stop();
                sc.WaitForStatus(ServiceControllerStatus.Stopped, wait);
                sc.Refresh();
                return sc.Status == ServiceControllerStatus.Stopped;
            }
        }

        private static bool Sc(string arguments)
        {
            var info = new ProcessStartInfo("sc.exe", arguments) { UseShellExecute = false, CreateNoWindow = true };
            using (var p = Process.Start(info))
            {
                if (!p.WaitForExit(30000)) { try { p.Kill(); } catch (Exception) { } return false; }
                return p.ExitCode == 0;
            }
        }
    }
}
