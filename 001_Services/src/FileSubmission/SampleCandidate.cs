/* One file offered to the lab: where it is, why it is sent and how it was rated. */
using Services.TrustRating;

namespace Services.FileSubmission
{
    public class SampleCandidate
    {
        public string Path { get; set; }
        public string Reason { get; set; }
        public TrustLevel Trust { get; set; }
    }
}
