/* One item of a system list (a service or a scheduled task): its key (the service or task name),
   shown name, value, state text and the program it runs. */
using Services.Definitions;
using Services.TrustRating;

namespace Services
{
    public class SystemItem
    {
        public string Key { get; set; }
        public string DisplayName { get; set; }
        public string Value { get; set; }
        public string Status { get; set; }
        public string ExePath { get; set; }
        public SystemItemType Type { get; set; }
        /// <summary>The trust of the program, once rated; null until then.</summary>
        public TrustResult Trust { get; set; }
    }
}
