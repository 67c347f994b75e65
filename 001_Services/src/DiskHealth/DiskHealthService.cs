/*
 * Reads every physical drive's health from Windows' storage management (MSFT_PhysicalDisk: kind,
 * bus, health status; MSFT_StorageReliabilityCounter: temperature, wear, power-on hours,
 * uncorrected read errors; MSFT_Partition for the letters) and gives each a verdict: Bad when
 * Windows calls it unhealthy or it has uncorrected errors, Warning when Windows warns or an SSD
 * has used half its life, Good otherwise, Unreadable without counters. Reading the counters needs
 * administrator rights; without them (or without the storage namespace) drives come back
 * Unreadable or not at all.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Services.Localization;
using Services.Utils;

namespace Services.DiskHealth
{
    public static class DiskHealthService
    {
        private const string Storage = @"\\.\root\Microsoft\Windows\Storage";

        public static List<DiskReport> Check()
        {
            var disks = Query("SELECT * FROM MSFT_PhysicalDisk");
            var counters = Query("SELECT * FROM MSFT_StorageReliabilityCounter");
            var partitions = Query("SELECT DiskNumber, DriveLetter FROM MSFT_Partition");
            var reports = new List<DiskReport>();
            foreach (var disk in disks)
            {
                var id = S(disk, "DeviceId");
                var counter = counters.FirstOrDefault(c => S(c, "DeviceId") == id);
                bool usb = N(disk, "BusType") == 7, ssd = N(disk, "MediaType") == 4;
                var letters = partitions.Where(p => S(p, "DiskNumber") == id && N(p, "DriveLetter") > 0)
                    .Select(p => ((char)N(p, "DriveLetter")).ToString() + ":").OrderBy(l => l).ToList();
                var reading = counter == null ? null : new DiskReading
                {
                    IsUsb = usb, IsSsd = ssd, HealthStatus = (int)(N(disk, "HealthStatus") ?? 0),
                    TemperatureC = (int?)Positive(N(counter, "Temperature")), WearPercent = (int?)N(counter, "Wear"),
                    PowerOnHours = (int?)N(counter, "PowerOnHours"), UncorrectedErrors = N(counter, "ReadErrorsUncorrected"),
                };
                reports.Add(new DiskReport
                {
                    Name = NameOf(letters, S(disk, "FriendlyName")),
                    Description = S(disk, "FriendlyName") + " · " + (ssd ? "SSD" : usb ? "USB drive" : "Hard drive"),
                    Line = usb ? Loc.T("Tools.DiskHealth.Line.Usb") : Loc.T("Tools.DiskHealth.CantRead"),
                    Reading = reading,
                    Verdict = VerdictOf(reading),
                });
            }
            return reports;
        }

        public static DiskVerdict VerdictOf(DiskReading r)
        {
            if (r == null) return DiskVerdict.Unreadable;
            if (r.HealthStatus == 2 || r.UncorrectedErrors > 0) return DiskVerdict.Bad;
            if (r.HealthStatus == 1 || (r.IsSsd && r.WearPercent >= 50)) return DiskVerdict.Warning;
            return DiskVerdict.Good;
        }

        /// <summary>HDDs are warm from 50°C and hot from 60°C; SSDs ten degrees later.</summary>
        public static TempLevel TempLevelOf(int celsius, bool ssd)
        {
            int warm = ssd ? 60 : 50;
            return celsius >= warm + 10 ? TempLevel.Hot : celsius >= warm ? TempLevel.Warm : TempLevel.Normal;
        }

        public static int ToFahrenheit(int celsius)
        {
            return (int)Math.Round(celsius * 9 / 5.0 + 32);
        }

        /// <summary>Celsius except where the region measures in inches and Fahrenheit.</summary>
        public static bool UsesCelsius()
        {
            try
            {
                return RegionInfo.CurrentRegion.IsMetric;
            }
            catch (Exception) { return true; }
        }

        /// <summary>Days under a month, months under a year, then years to one decimal.</summary>
        public static string FormatPowerOn(int hours)
        {
            double days = hours / 24.0;
            if (days < 30) return Loc.P("Tools.DiskHealth.PowerOn.Days", (int)days);
            if (days < 365) return Loc.P("Tools.DiskHealth.PowerOn.Months", (int)(days / 30.44));
            var years = Math.Round(days / 365.25, 1);
            return Loc.P("Tools.DiskHealth.PowerOn.Years", years, years.ToString("0.#", Loc.Culture));
        }

        // "Data (D:)" for one labelled volume, "C:, D:" for several, the model for none.
        private static string NameOf(List<string> letters, string model)
        {
            if (letters.Count == 0) return model;
            if (letters.Count > 1) return string.Join(", ", letters);
            string label = null;
            try { label = new DriveInfo(letters[0]).VolumeLabel; } catch (Exception) { }
            return string.IsNullOrEmpty(label) ? letters[0] : label + " (" + letters[0] + ")";
        }

        private static long? Positive(long? value) => value > 0 ? value : null;

        private static List<Dictionary<string, object>> Query(string wql) => WmiQuery.Rows(wql, Storage);

        private static string S(Dictionary<string, object> r, string name) => WmiQuery.Text(r, name);

        private static long? N(Dictionary<string, object> r, string name) => WmiQuery.Number(r, name);
    }
}
