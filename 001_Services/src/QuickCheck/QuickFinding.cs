/* One thing the spyware quick check found: its name, the file (when it is one), the threat it matches, the place it was looked for and a detail. */
namespace Services.QuickCheck
{
    public class QuickFinding
    {
        public string Name { get; set; }
        public string Path { get; set; }
        public string Threat { get; set; }
        public string Place { get; set; }
        public string Detail { get; set; }
    }
}
