/* The mode that is on and what it changed (processes asleep, services stopped), kept on disk so TurnOff and RestoreLeftovers can put it back. */
using System.Collections.Generic;

namespace Services.Modes
{
    public class ModeState
    {
        public Mode Active { get; set; } = Mode.Off;
        public List<int> SleptPids { get; set; } = new List<int>();
        public List<string> SleptNames { get; set; } = new List<string>();
        public double ClosedCopies { get; set; }
        public List<string> StoppedServices { get; set; } = new List<string>();
    }
}
