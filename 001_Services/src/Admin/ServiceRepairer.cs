/*
 * Puts the program's Windows service back in order (DraleRel.exe --repairservice): installs it
 * when it is missing, points it at the SydeFen.exe beside the app and makes it start automatically
 * when it runs another program (restarting it) or is disabled, and starts it when it is not running. Changing a
 * service needs an elevated process; the result is the process's exit code.
 */
using System;
using System.IO;
using System.ServiceProcess;

namespace Services.Admin
{
    public class ServiceRepairer
    {
        public enum Result
        {
            Running = 0,
            Failed = 1,
            NeedsAdmin = 2,
            ProgramMissing = 3,
        }

        public const string ServiceProgram = "SydeFen.exe";
        public static readonly TimeSpan StartWait = TimeSpan.FromSeconds(30);

        private readonly ServiceControl _control;
        private readonly string _appFolder;
        private readonly Func<bool> _isElevated;

        /// <summary>The name the installer gives the service.</summary>
        public string ServiceName { get; set; } = Uninstaller.UninstallerService.WatcherServiceName;

        public ServiceRepairer(ServiceControl control, string appFolder, Func<bool> isElevated)
        {
            _control = control;
            _appFolder = appFolder;
            _isElevated = isElevated;
        }

        public Result Repair()
        {
            try
            {
                var program = Path.Combine(_appFolder ?? "", ServiceProgram);
                bool exists = _control.Exists(ServiceName);
                bool misplaced = exists && !SamePath(_control.ProgramPath(ServiceName), program);
                bool disabled = exists && _control.IsDisabled(ServiceName);
                bool running = exists && !misplaced && _control.Status(ServiceName) == ServiceControllerStatus.Running;
                if (running && !disabled) return Result.Running;

                // Everything past this point changes the service.
                if (!_isElevated()) return Result.NeedsAdmin;
                if (!File.Exists(program)) return Result.ProgramMissing;
                if (!exists && !_control.Create(ServiceName, program)) return Result.Failed;
                if ((misplaced || disabled) && !_control.Configure(ServiceName, program)) return Result.Failed;
                // A service running another program picks up the new one only when it starts again.
                if (misplaced && _control.Status(ServiceName) == ServiceControllerStatus.Running && !_control.Stop(ServiceName, StartWait))
                    return Result.Failed;
                return _control.Start(ServiceName, StartWait) ? Result.Running : Result.Failed;
            }
            catch (Exception)
            {
                return Result.Failed;
            }
        }

        static bool SamePath(string a, string b)
        {
            if (string.IsNullOrEmpty(a)) return false;
            try { return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase); }
            catch (Exception) { return false; }
        }
    }
}
