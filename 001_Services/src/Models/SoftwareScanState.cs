/*
 * Where the software-updates check stands, as a whole and per program.
 */
namespace Services.Models
{
    public enum SoftwareScanState
    {
        Scanning,
        Checked,
        Found,
        Updated,
        Outdated,
        Skipped,
        Failed,
        Completed
    }
}
