/*
 * One item a scan category passed over, with the reason ("in use", "too slow", ...).
 */
namespace Services.Utils
{
    public class ScanSkip
    {
        public ScanSkip(string item, string why)
        {
            Item = item;
            Why = why;
        }

        public string Item { get; }
        public string Why { get; }
    }
}
