/*
 * The time left on an offer, split for the popup's digits; Over once nothing is left.
 */
namespace Services.Utils
{
    public class OfferCountdown
    {
        public int Days { get; set; }
        public int Hours { get; set; }
        public int Minutes { get; set; }
        public int Seconds { get; set; }
        public bool Over { get; set; }
    }
}
