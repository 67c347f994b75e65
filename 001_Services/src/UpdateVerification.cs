/*
 * Whether the installed version was read after an update, and what it showed.
 */
namespace Services
{
    public enum UpdateVerification
    {
        Unattempted,
        Verified,
        Differs
    }
}
