/* One installed device driver: the device's name, the driver's description, version, date,
   provider, device class, .inf file, signature and the device's hardware id. */
using System;

namespace Services.Models
{
    public class DriverItem
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string Version { get; set; }
        public DateTime? Date { get; set; }
        public string Provider { get; set; }
        public string Manufacturer { get; set; }
        public string DeviceClass { get; set; }
        public string InfName { get; set; }
        public bool IsSigned { get; set; }
        public string HardwareId { get; set; }
    }
}
