/* A browser as the cleaning side knows it: its catalog id, the name shown, and its process name. */
namespace Services.Browsers
{
    public class BrowserInfo
    {
        public string Id { get; set; }
        public string DisplayName { get; set; }
        public string ProcessName { get; set; }
    }
}
