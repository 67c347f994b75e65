/* One recorded game session: which game, when and how long, and what held it back. */
using System;
using System.Collections.Generic;

namespace Services.GameReport
{
    public class GameSession
    {
        public class Cause
        {
            public string Kind { get; set; }
            public string Program { get; set; }
            public string Value { get; set; }
            public DateTime At { get; set; }
            public string FpsDuring { get; set; }
            public int Minutes { get; set; }
            public string Fix { get; set; }
        }

        public string Id { get; set; }
        public string Game { get; set; }
        public string Path { get; set; }
        public DateTime StartUtc { get; set; }
        public DateTime EndUtc { get; set; }
        public double Minutes { get; set; }
        public bool GameModeOn { get; set; }
        public bool Seen { get; set; }
        /// <summary>Frame figures stay 0 when no frame source was available.</summary>
        public double AverageFps { get; set; }
        public double OnePercentLowFps { get; set; }
        public double Stutters { get; set; }
        public double MaxGpuTemp { get; set; }
        public List<double> FpsTimeline { get; set; } = new List<double>();
        public List<Cause> Causes { get; set; } = new List<Cause>();
    }
}
