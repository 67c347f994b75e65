/*
 * One sale offer as the definitions updates deliver it (offers.json in the shared data folder):
 * the discount, the prices to show, the days it runs (local calendar days) and its checkout link.
 */
namespace Services.Utils
{
    public class OfferInfo
    {
        public string Id { get; set; }
        /// <summary>Title shown instead of the default one; null keeps the default.</summary>
        public string Title { get; set; }
        public int Percent { get; set; }
        /// <summary>Price texts as the shop gives them, currency included ("$19.99").</summary>
        public string FirstYearPrice { get; set; }
        public string RenewalPrice { get; set; }
        /// <summary>First and last day, yyyy-MM-dd.</summary>
        public string StartDate { get; set; }
        public string EndDate { get; set; }
        /// <summary>The checkout page; null uses the product's buy page.</summary>
        public string Url { get; set; }
    }
}
