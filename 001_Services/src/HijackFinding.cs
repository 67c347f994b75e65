/* A browser setting (home page, search engine, startup page) that another program pointed at a hijacker's page. */
namespace Services
{
    public class HijackFinding
    {
        public string BrowserId { get; set; }
        public string BrowserName { get; set; }
        public string Profile { get; set; }
        public string ProfilePath { get; set; }
        /// <summary>"homepage", "search engine" or "startup page".</summary>
        public string Setting { get; set; }
        public string Value { get; set; }
    }
}
