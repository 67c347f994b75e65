/* The user's answer to one blocker request, written by the alert and applied by the service. */
namespace Services.Blocker
{
    public class BlockerAlertAnswer
    {
        public string Id { get; set; }
        public bool Allow { get; set; }
        public bool Remember { get; set; }
        public bool RemoveProgram { get; set; }
        public bool TurnOffLockMode { get; set; }
    }
}
