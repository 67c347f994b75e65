/*
 * The state a scanning-screen row shows: a Pro-only step on a Free copy is shown locked, whatever
 * its progress.
 */
namespace Services.Utils
{
    public static class ScanRowOrder
    {
        public static string ForRow(string state, bool proLocked)
        {
            return proLocked ? "locked" : state;
        }
    }
}
