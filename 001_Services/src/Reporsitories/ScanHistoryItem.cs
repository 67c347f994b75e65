/*
 * Plain data holder for one scan row; EndTime stays null until the scan has been marked complete.
 */
using System;

namespace Services.Reporsitories
{
    public class ScanHistoryItem
    {
        public int ID { get; set; }

        public string ScanID { get; set; }

        public DateTime StartTime { get; set; }

        public DateTime? EndTime { get; set; }

        public uint ScannedObjectCount { get; set; }

        public bool IsComplete { get; set; }
    }
}
