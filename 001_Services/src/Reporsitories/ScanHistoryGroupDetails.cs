/*
 * Plain data holder for one scan group row: scan id, type, duration, object count and settings
 * text.
 */
using System;

namespace Services.Reporsitories
{
    public class ScanHistoryGroupDetails
    {
        public int ID { get; set; }

        public string ScanID { get; set; }

        public string Type { get; set; }

        public TimeSpan ScanTime { get; set; }

        public uint ScanObjects { get; set; }

        public string ScanSettings { get; set; }
    }
}
