/* What the service did with an answer: whether the program was stopped, removed or let run. */
namespace Services.Blocker
{
    public class BlockerAlertResult
    {
        public string Id { get; set; }
        public bool Allowed { get; set; }
        public bool Stopped { get; set; }
        public bool Removed { get; set; }
        public string Error { get; set; }
    }
}
