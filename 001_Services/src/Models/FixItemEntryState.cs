/*
 * Where a result row stands in a repair: untouched, fixed, left because it was in use, or failed.
 */
namespace Services.Models
{
    public enum FixItemEntryState
    {
        Default,
        Fixed,
        Locked,
        Failed
    }
}
