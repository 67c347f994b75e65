/* How warm a drive runs, against the limits for its kind. */
namespace Services.DiskHealth
{
    public enum TempLevel
    {
        Normal,
        Warm,
        Hot
    }
}
