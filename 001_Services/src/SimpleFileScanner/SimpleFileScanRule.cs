/*
 * A custom scan location: one file, or a folder whose files are all junk to the user.
 */
namespace Services.SimpleFileScanner
{
    public class SimpleFileScanRule
    {
        public string Path { get; set; }
        public bool IsFile { get; set; }
    }
}
