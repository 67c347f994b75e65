/* Where the optimizer keeps a copy of each Startup-folder file it removes. */
namespace Services.Interfaces
{
    public interface IStartupOptimizerFilesRepository
    {
        /// <summary>Copies the file into the repository and returns the copy's path.</summary>
        string Store(string file);
    }
}
