/*
 * How optional drivers are named and compared with what is installed: the friendly name (the
 * driver's model, else the update's title), the detail line (provider, date, class, and the
 * version installed now), the installed drivers from WMI matched by hardware id, and whether an
 * offered driver is older than the installed one (an earlier date; on the same date a lower
 * version is not known, so it is not older).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Services.Models;

namespace Services.DriversUpdater
{
    public static class DriverNames
    {
        /// <summary>The installed drivers, read when called.</summary>
        public static Func<List<DriverItem>> InstalledFromWmi => () => new DriversUpdaterService(null).List();

        public static string Friendly(OptionalDriver d)
        {
            return string.IsNullOrWhiteSpace(d.DriverModel) ? d.Title : d.DriverModel.Trim();
        }

        public static string Details(OptionalDriver d)
        {
            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(d.DriverProvider)) parts.Add(d.DriverProvider.Trim());
            if (d.DriverVerDate.HasValue) parts.Add(d.DriverVerDate.Value.ToString("yyyy-MM-dd"));
            if (!string.IsNullOrWhiteSpace(d.DriverClass)) parts.Add(d.DriverClass.Trim());
            if (!string.IsNullOrEmpty(d.InstalledVersion)) parts.Add("installed " + d.InstalledVersion + (d.InstalledDate.HasValue ? " (" + d.InstalledDate.Value.ToString("yyyy-MM-dd") + ")" : ""));
            return string.Join(" · ", parts);
        }

        /// <summary>Fills each driver's installed version, date and provider from the installed driver with the same hardware id.</summary>
        public static void FillInstalled(List<OptionalDriver> drivers, Func<List<DriverItem>> installed)
        {
            var byId = (installed() ?? new List<DriverItem>()).Where(i => !string.IsNullOrEmpty(i.HardwareId))
                .GroupBy(i => i.HardwareId, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            foreach (var d in drivers)
            {
                DriverItem now;
                if (string.IsNullOrEmpty(d.DriverHardwareId) || !byId.TryGetValue(d.DriverHardwareId, out now)) continue;
                d.InstalledVersion = now.Version;
                d.InstalledDate = now.Date;
                d.InstalledProvider = now.Provider;
            }
        }

        public static bool OlderThanInstalled(OptionalDriver d)
        {
            return d.DriverVerDate.HasValue && d.InstalledDate.HasValue && d.DriverVerDate.Value.Date < d.InstalledDate.Value.Date;
        }

        public static string LongDate(DateTime date, IFormatProvider culture)
        {
            return date.ToString("D", culture);
        }
    }
}
