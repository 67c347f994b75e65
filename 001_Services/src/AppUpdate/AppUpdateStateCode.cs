/* Where the program update stands, as the update page shows it. */
namespace Services.AppUpdate
{
    public enum AppUpdateStateCode
    {
        AlreadyUptodate,
        Checking,
        UpdateAvailable,
        Downloading,
        Error,
        UnspecifiedFailure
    }
}
