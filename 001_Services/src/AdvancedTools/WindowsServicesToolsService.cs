/*
 * The Windows services tool: lists the installed services (state text as ServiceController gives
 * it, "Running", "Stopped"...; the program from the service's ImagePath), stops and starts one and
 * waits up to 30 seconds for it to get there, and opens the Services console for its properties.
 * A failed stop or start leaves its message for getOperationStatus.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Services.Definitions;
using Services.Interfaces;
using Services.Interfaces.AdvancedTools;

namespace Services.AdvancedTools
{
    public class WindowsServicesToolsService : IWindowsServicesToolsService
    {
        private readonly ILog _logger;
        private string _status = "";

        public WindowsServicesToolsService(ILog logger)
        {
            _logger = logger;
        }

        public Task<List<SystemItem>> GetServicesAsync()
        {
            return Task.Run(() =>
            {
                var items = new List<SystemItem>();
                try
                {
                    foreach (var sc in ServiceController.GetServices().OrderBy(s => s.DisplayName))
                        using (sc)
                            items.Add(new SystemItem
                            {
                                Key = sc.ServiceName,
                                DisplayName = sc.DisplayName,
                                Value = sc.ServiceName,
                                Status = sc.Status.ToString(),
                                ExePath = ImagePathOf(sc.ServiceName),
                                Type = SystemItemType.Service,
                            });
                }
                catch (Exception e)
                {
                    _logger?.Error("Listing the Windows services", e);
                }
                return items;
            });
        }

        public Task disableServiceAsync(string serviceName, CancellationToken token)
        {
            return Task.Run(() => Change(serviceName, ServiceControllerStatus.Stopped, sc => sc.Stop()), token);
        }

        public Task enableServiceAsync(string serviceName, CancellationToken token)
        {
            return Task.Run(() => Change(serviceName, ServiceControllerStatus.Running, sc => sc.Start()), token);
        }

        public string getOperationStatus()
        {
            return _status;
        }

        public void ShowServiceProperties(string serviceName)
        {
            try
            {
                Process.Start("mmc.exe", "services.msc");
            }
            catch (Exception e)
            {
                _logger?.Error("Opening the properties of service " + serviceName, e);
            }
        }

        private void Change(string serviceName, ServiceControllerStatus wanted, Action<ServiceController> act)
        {
            _status = "";
            try
            {
                using (var sc = new ServiceController(serviceName))
                {
                    act(sc);
                    sc.WaitForStatus(wanted, TimeSpan.FromSeconds(30));
                }
            }
            catch (Exception e)
            {
                _status = e.InnerException?.Message ?? e.Message;
                _logger?.Error("Changing service " + serviceName, e);
            }
        }

        // The program part of the service's ImagePath, environment variables expanded.
        internal static string ImagePathOf(string serviceName)
        {
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + serviceName, false))
                {
                    var image = key?.GetValue("ImagePath") as string;
                    return string.IsNullOrWhiteSpace(image) ? null : WindwsStartupOptimizerUtils.ExePart(image);
                }
            }
            catch (Exception) { return null; }
        }
    }
}
