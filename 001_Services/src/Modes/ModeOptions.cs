/* The modes' saved options: auto switches, the battery level for Battery auto, the keep-running lists (everywhere and per mode) and when the low-memory notice was last shown. */
using System;
using System.Collections.Generic;

namespace Services.Modes
{
    public class ModeOptions
    {
        public bool BatteryAuto { get; set; }
        /// <summary>Battery mode turns itself on at or below this charge, in percent.</summary>
        public int BatteryAutoPercent { get; set; } = 20;
        public int BatteryLevel => BatteryAutoPercent;
        public bool GameAuto { get; set; }
        public List<string> KeepRunning { get; set; } = new List<string>();
        public Dictionary<string, List<string>> KeepFor { get; set; } = new Dictionary<string, List<string>>();
        public DateTime? LowMemoryShownUtc { get; set; }

        public static string Key(Mode mode)
        {
            return mode.ToString().ToLowerInvariant();
        }
    }
}
