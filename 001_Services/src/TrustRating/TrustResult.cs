/* The trust rating of one program: its level and the publisher that signed it. */
namespace Services.TrustRating
{
    public class TrustResult
    {
        public TrustLevel Level { get; set; }
        public string Publisher { get; set; }
        /// <summary>Why the level was given ("unsigned", "sideloaded"...), shown for levels below Signed.</summary>
        public string Reason { get; set; }
        /// <summary>The file the rating was asked for does not exist.</summary>
        public bool FileMissing { get; set; }
    }
}
