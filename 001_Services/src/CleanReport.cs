/* What a clean run did, per target and in total. */
using System.Collections.Generic;
using System.Linq;

namespace Services
{
    public class CleanReport
    {
        public List<TargetResult> Targets { get; } = new List<TargetResult>();
        /// <summary>Owners left alone because they were running.</summary>
        public List<string> SkippedRunning { get; } = new List<string>();
        /// <summary>"path: reason" for each file that could not be removed for a reason other than being in use.</summary>
        public List<string> Failed { get; } = new List<string>();
        public int Removed => Targets.Sum(t => t.Removed);
        public long Bytes => Targets.Sum(t => t.Bytes);
        public int InUse => Targets.Sum(t => t.InUse);

        public class TargetResult
        {
            public CleanTarget Target { get; set; }
            public bool SkippedRunning { get; set; }
            public int Removed { get; set; }
            public long Bytes { get; set; }
            public int InUse { get; set; }
            /// <summary>The first refusal, null when none.</summary>
            public string Error { get; set; }
        }
    }
}
