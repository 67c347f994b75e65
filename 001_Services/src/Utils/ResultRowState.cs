/*
 * Where one category row of the scan results stands.
 */
namespace Services.Utils
{
    public enum ResultRowState
    {
        /// <summary>The category did not finish, so nothing can be said about it.</summary>
        NotChecked,
        /// <summary>Software with updates that are installed apart from the clean.</summary>
        Separate,
        /// <summary>Items were found and can be fixed.</summary>
        Found,
        /// <summary>Checked, nothing found.</summary>
        Clean,
        /// <summary>Only optional items (drivers with Windows Update offers).</summary>
        Optional,
        /// <summary>A Pro-only category on a Free copy: not offered.</summary>
        NotOffer,
        /// <summary>The feature is switched off: the row is not shown.</summary>
        NotFound,
        /// <summary>The watchdog cut the category short; what it found so far is shown.</summary>
        Cut,
        /// <summary>Software with updates that the clean can install.</summary>
        ProgramCandidate
    }
}
