/*
 * Holds the service-tracking state that HandleNewServices compares against: the last known service
 * list and the time each service disappeared.
 */
using System;
using System.Collections.Generic;
using System.ServiceProcess;
using Services.Models.AdvancedTools.HardwareMonitor;

namespace SydeFen
{
  partial class FennoLinUninstaller : ServiceBase
  {
    private List<WindowsService> installedServices;
    private Dictionary<WindowsService, DateTime> removedService = new Dictionary<WindowsService, DateTime>();
  }
}
