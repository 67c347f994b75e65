/*
 * One cleaned or scanned item as the history repositories store it.
 */
using System;

namespace Services.Reporsitories
{
    public class ScanCleanHistoryItem
    {
        public int ID { get; set; }

        public string ScanId { get; set; }

        public ScanCleanHistoryItemType Type { get; set; }

        public DateTime TimeStamp { get; set; } = DateTime.Now;

        public string Name { get; set; }

        public string Category { get; set; }

        public string RootCategory { get; set; }
    }
}
