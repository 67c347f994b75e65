/* What the update engine decides for the latest version the server offered. */
namespace Services.AppUpdate
{
    public enum UpdateAction
    {
        /// <summary>Nothing newer was offered, or the answer could not be read.</summary>
        AlreadyLatest,
        /// <summary>A newer version, to be shown to the user.</summary>
        Offer,
        /// <summary>A newer version, to be downloaded and installed without asking.</summary>
        Install
    }
}
