/*
 * How a file or drive is shredded: plain deletion or 3, 7 or 35 overwrite passes, and the two
 * leftover-removal kinds the uninstaller uses. Settings store the value as an int.
 */
namespace Services
{
    public enum ShredType
    {
        SimpleDeletion = 0,
        Overwrite3 = 1,
        Overwrite7 = 2,
        Overwrite35 = 3,
        Bleach = 4,
        SpaceFiller = 5
    }
}
