/*
 * Progress of a repair: the item just handled, the category it belongs to, and how far the fixer is (0-100).
 */
namespace Services.Models
{
    public class ErrorFixProgressStatus
    {
        public IErrorItem ErrorItem { get; set; }
        public string CurrentlyFixedCategory { get; set; }
        public double FixProgress { get; set; }
        public uint FixedItems { get; set; }
        public uint ErrorCount { get; set; }
    }
}
