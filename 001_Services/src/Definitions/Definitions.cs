/* Scan-wide limits shared by the scan categories. */
namespace Services.Definitions
{
    public static class Definitions
    {
        // Time budget of one scan category, in milliseconds.
        public static int ScanCategoryTimeout { get; } = 120000;
    }
}
