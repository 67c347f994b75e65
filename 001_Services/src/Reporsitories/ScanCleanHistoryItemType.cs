/*
 * The kinds of history item, with explicit values 0 to 2 so that stored numbers keep their meaning
 * if members are reordered.
 */
namespace Services.Reporsitories
{
    public enum ScanCleanHistoryItemType
    {
        File = 0,
        Registry = 1,
        TrackingCookies = 2
    }
}
