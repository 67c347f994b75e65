/* What the updater's automatic run and the help page ask about updates. */
namespace Services.Interfaces
{
    public interface IUpdaterService
    {
        bool NewAppVersionAvailable();
        void UpdateSpywareDatabase();
    }
}
