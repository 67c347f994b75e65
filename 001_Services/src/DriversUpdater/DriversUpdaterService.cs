/* Lists the installed device drivers from WMI (Win32_PnPSignedDriver), one per device that has a
   name; without WMI the list is empty. */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Services.Interfaces;
using Services.Interfaces.DriversUpdater;
using Services.Localization;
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

        /// <summary>
        /// The devices Device Manager reports as not working (a problem code other than 0, such as
        /// 28 for a driver that is not installed), the code's text in Description; empty without WMI.
        /// </summary>
        public List<DriverItem> Problems()
        {
            return WmiQuery.Rows("SELECT Name, DeviceID, PNPClass, Manufacturer, ConfigManagerErrorCode FROM Win32_PnPEntity WHERE ConfigManagerErrorCode <> 0", null, _logger)
                .Select(r => new DriverItem
                {
                    Name = WmiQuery.Text(r, "Name") ?? WmiQuery.Text(r, "DeviceID"),
                    Description = ProblemText(WmiQuery.Number(r, "ConfigManagerErrorCode") ?? 0),
                    Manufacturer = WmiQuery.Text(r, "Manufacturer"),
                    DeviceClass = WmiQuery.Text(r, "PNPClass"),
                    HardwareId = WmiQuery.Text(r, "DeviceID"),
                }).ToList();
        }

        /// <summary>What Device Manager's problem code means for the driver.</summary>
        public static string ProblemText(long code)
        {
            switch (code)
            {
                case 22: return Loc.F("Scan.Detail.Drivers.Problem.Disabled", code);
                case 28: return Loc.F("Scan.Detail.Drivers.Problem.Missing", code);
                default: return Loc.F("Scan.Detail.Drivers.Problem.Broken", code);
            }
        }

        // WMI dates: "yyyyMMddHHmmss.ffffff+zzz".
        internal static DateTime? DateOf(string wmi)
        {
            DateTime date;
            return wmi != null && wmi.Length >= 8 && DateTime.TryParseExact(wmi.Substring(0, 8), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date) ? date : (DateTime?)null;
        }
    }
}
