/* Why a found item was not removed or fixed by a clean run. */
namespace Services
{
    public enum CleanSkipReason
    {
        OffInSettings,
        AlreadyClean,
        BrowserRunning,
        InUse,
        Refused,
        NeedsAdmin,
        RightsNeeded,
        MissingPermissions,
        ManualRemoval,
        NotAFixItem,
        AppNotFixed,
        WindowsBlocked,
        Handled,
        Runner,
        Test
    }
}
