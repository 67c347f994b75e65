/*
 * Wraps one registry backup record for display and adds a selection flag the list binds to. The
 * record is set once in the constructor and can't be replaced from outside.
 */
using Prism.Mvvm;
using Services.Models.RegistryBackup;

namespace FennoLin.ViewModels.RegistryBackup
{
    /// <summary>
    ///   View model which displays information about a registry backup to the user.
    /// </summary>
    public class RegistryBackupInfoViewModel : BindableBase
    {
        /// <summary>
        ///   Information about the registry backup.
        /// </summary>
        public RegistryBackupInfo Backup { get; private set; }

        /// <summary>
        ///   Internal backing store for <see cref="IsSelected" />.
        /// </summary>
        private bool _isSelected;

        /// <summary>
        ///   Whether or not this backup is selected.
        /// </summary>
        public bool IsSelected
        {
            get { return _isSelected; }
            // SetProperty notifies only on a real change, so selecting an item that is already
            // selected raises nothing.
            set { SetProperty(ref _isSelected, value); }
        }

        /// <summary>
        ///   Initialize a new instance of <see cref = "RegistryBackupInfoViewModel" />.
        /// </summary>
        /// <param name = "registryBackupInfo">
        ///   Information about the registry backup.
        /// </param>
        public RegistryBackupInfoViewModel(RegistryBackupInfo registryBackupInfo)
        {
            Backup = registryBackupInfo;
        }
    }
}
