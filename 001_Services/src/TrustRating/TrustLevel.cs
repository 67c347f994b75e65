/* How far a program is trusted, from unknown to signed by a known publisher or dangerous. */
namespace Services.TrustRating
{
    public enum TrustLevel
    {
        Unknown,
        Safe,
        Signed,
        Known,
        Concern,
        Suspicious,
        Dangerous
    }
}
