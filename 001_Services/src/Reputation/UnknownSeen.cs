/* One program a screen listed (a process, service, task, add-in...), with the kind of entry and its rating when it has one. */
using Services.TrustRating;

namespace Services.Reputation
{
    public class UnknownSeen
    {
        public UnknownSeen(string path, string kind, TrustResult trust = null)
        {
            Path = path;
            Kind = kind;
            Trust = trust;
        }

        public string Path { get; }
        public string Kind { get; }
        public TrustResult Trust { get; }
    }
}
