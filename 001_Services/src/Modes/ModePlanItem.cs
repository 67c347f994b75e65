/* What a mode would do with one candidate, and why: the action, the program's kind and a short reason ("kept", "asleep", "protected", "rule"). */
namespace Services.Modes
{
    public enum ModeAction
    {
        None,
        Sleep,
        /// <summary>Closes the extra copies; a program with a window is then put to sleep too.</summary>
        FullClose
    }

    public class ModePlanItem
    {
        public ModeCandidate Candidate { get; set; }
        public ModeAction Action { get; set; }
        public AppKind Kind { get; set; }
        public string Reason { get; set; }
        public double MemoryMB => Candidate?.App?.MemoryMB ?? 0;
    }
}
