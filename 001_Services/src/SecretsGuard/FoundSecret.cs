/* One secret the file scan found written in plain text: the file, the line, its kind ("aws", "password") and a masked copy. */
namespace Services.SecretsGuard
{
    public class FoundSecret
    {
        public string Path { get; set; }
        public int Line { get; set; }
        public string Kind { get; set; }
        public string Masked { get; set; }
    }
}
