/* Lists the installed device drivers from WMI (Win32_PnPSignedDriver), one per device that has a
   name; without WMI the list is empty. */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Services.Interfaces;
using Services.Interfaces.DriversUpdater;
using Services.Models;
using Services.Utils;

namespace Services.DriversUpdater
{
    public class DriversUpdaterService : IDriversUpdaterService
    {
        private readonly ILog _logger;

        public DriversUpdaterService(ILog logger)
        {
            _logger = logger;
        }

        public Task<List<DriverItem>> GetDriversAsync()
        {
            return Task.Run(() => List());
        }

        public List<DriverItem> List()
        {
            return WmiQuery.Rows("SELECT DeviceName, Description, DriverVersion, DriverDate, DriverProviderName, Manufacturer, DeviceClass, InfName, IsSigned, HardWareID FROM Win32_PnPSignedDriver", null, _logger)
                .Where(r => WmiQuery.Text(r, "DeviceName") != null)
                .Select(r => new DriverItem
                {
                    Name = WmiQuery.Text(r, "DeviceName"),
                    Description = WmiQuery.Text(r, "Description"),
                    Version = WmiQuery.Text(r, "DriverVersion"),
                    Date = DateOf(WmiQuery.Text(r, "DriverDate")),
                    Provider = WmiQuery.Text(r, "DriverProviderName"),
                    Manufacturer = WmiQuery.Text(r, "Manufacturer"),
                    DeviceClass = WmiQuery.Text(r, "DeviceClass"),
                    InfName = WmiQuery.Text(r, "InfName"),
                    IsSigned = string.Equals(WmiQuery.Text(r, "IsSigned"), "True", StringComparison.OrdinalIgnoreCase),
                    HardwareId = WmiQuery.Text(r, "HardWareID"),
                }).ToList();
        }

        // WMI dates: "yyyyMMddHHmmss.ffffff+zzz".
        internal static DateTime? DateOf(string wmi)
        {
            DateTime date;
            return wmi != null && wmi.Length >= 8 && DateTime.TryParseExact(wmi.Substring(0, 8), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date) ? date : (DateTime?)null;
        }
    }
}
