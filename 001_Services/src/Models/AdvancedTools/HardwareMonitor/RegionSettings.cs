/* The user's region settings: language, country, time zone, currency and date/number formats. */
namespace Services.Models.AdvancedTools.HardwareMonitor
{
    public class RegionSettings
    {
        public string Language { get; set; }
        public string Country { get; set; }
        public string TimeZone { get; set; }
        public string Currency { get; set; }
        public string ShortDateFormat { get; set; }
        public string LongDateFormat { get; set; }
        public string TimeFormat { get; set; }
        public string DecimalSeparator { get; set; }
    }
}
