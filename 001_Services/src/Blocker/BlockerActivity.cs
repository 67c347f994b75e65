/* One line of the blocker's activity list: what was decided for which program, and why. */
using System;

namespace Services.Blocker
{
    public class BlockerActivity
    {
        public DateTime WhenUtc { get; set; }
        public string Program { get; set; }
        public string Path { get; set; }
        public string Reason { get; set; }
        public string Result { get; set; }
    }
}
