/* The sites whose cookies the user keeps; changes to the list are stored at once. */
using System.Collections.ObjectModel;

namespace Services.Interfaces
{
    public interface ICookieExclusionListService
    {
        ObservableCollection<string> ExcludedCookies { get; }
    }
}
