/* The trust rating of one program: its level and the publisher that signed it. */
namespace Services.TrustRating
{
    public class TrustResult
    {
        public TrustLevel Level { get; set; }
        public string Publisher { get; set; }
    }
}
