/* A driver update Windows Update offers as optional: its update id and title, the driver's model,
   provider, version date, class and hardware id, and - once matched - the driver installed now
   for that hardware. */
using System;

namespace Services.DriversUpdater
{
    public class OptionalDriver
    {
        public string UpdateId { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string DriverModel { get; set; }
        public string DriverProvider { get; set; }
        public string DriverClass { get; set; }
        public string DriverHardwareId { get; set; }
        public DateTime? DriverVerDate { get; set; }
        public string InstalledVersion { get; set; }
        public DateTime? InstalledDate { get; set; }
        public string InstalledProvider { get; set; }
    }
}
