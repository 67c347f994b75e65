/* The registry backups: listing them, deleting some, and writing one back into the registry. */
using System.Collections.Generic;
using System.Threading.Tasks;
using Services.Models.RegistryBackup;

namespace Services.Interfaces
{
    public interface IRegistryBackupService
    {
        Task<List<RegistryBackupInfo>> GetBackupsAsync();
        Task<RegistryBackupResult> DeleteBackupsAsync(List<RegistryBackupInfo> backups);
        Task<RegistryBackupResult> RestoreBackupAsync(RegistryBackupInfo backup);
    }
}
