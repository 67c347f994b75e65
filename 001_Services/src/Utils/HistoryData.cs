/*
 * What the history screen shows, built from the activity log by HistoryBuilder: the counts behind
 * the totals and tiles, and the timeline events with their categories and detections.
 */
using Services.Reputation;
using System;
using System.Collections.Generic;

namespace Services.Utils
{
    public class HistoryData
    {
        public List<HistoryCount> Counts { get; set; } = new List<HistoryCount>();
        /// <summary>Newest first.</summary>
        public List<HistoryEvent> Events { get; set; } = new List<HistoryEvent>();
    }

    /// <summary>One counted thing at one time: kind ("scan", "cleaned", "blocked", "cat:Junk Files"...), count and bytes.</summary>
    public class HistoryCount
    {
        public string Kind { get; set; }
        public DateTime WhenUtc { get; set; }
        public long Count { get; set; }
        public long Bytes { get; set; }
    }

    public class HistoryCategory
    {
        public string Label { get; set; }
        public long Cleaned { get; set; }
        public long Found { get; set; }
        public List<string> Items { get; set; } = new List<string>();
        public List<DetectionRef> Detections { get; set; } = new List<DetectionRef>();
    }

    public class HistoryEvent
    {
        /// <summary>"scan", "clean" or "protection".</summary>
        public string Kind { get; set; }
        public DateTime WhenUtc { get; set; }
        public string ScanType { get; set; }
        public string Title { get; set; }
        public string Summary { get; set; }
        public string Size { get; set; }
        /// <summary>The saved clean run this event opens ("What was removed"), or null.</summary>
        public string RunId { get; set; }
        public List<HistoryCategory> Categories { get; set; } = new List<HistoryCategory>();
        public List<DetectionRef> Detections { get; set; } = new List<DetectionRef>();
    }

    public class HistoryTotalRow
    {
        public string Label { get; set; }
        public bool IsBytes { get; set; }
        public long Month { get; set; }
        public long AllTime { get; set; }
    }
}
