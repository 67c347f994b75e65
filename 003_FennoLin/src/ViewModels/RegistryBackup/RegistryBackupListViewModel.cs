/*
 * Shows the registry backups that can be restored. The constructor starts LoadBackups. LoadBackups
 * marks the view model busy, empties the list, awaits the backup service, fills the list newest
 * first and then clears the busy flag. Views bind to a read-only wrapper over the private
 * collection, so only this class changes the contents.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Microsoft.Win32;
using Prism.Commands;
using Services.Interfaces;

namespace FennoLin.ViewModels.RegistryBackup
{
    /// <summary>
    ///   The View Model used to display existing registry backups.
    /// </summary>
    public class RegistryBackupListViewModel : NavigationAwareViewModel
    {
        /// <summary>
        ///   The service used to handle registry backup requests.
        /// </summary>
        private readonly IRegistryBackupService _registryBackupService;

        /// <summary>
        ///   Internal backing store for <see cref="Backups" />.
        /// </summary>
        private readonly ObservableCollection<RegistryBackupInfoViewModel> _backups;

        /// <summary>
        ///   Counts started loads so that only the latest one fills the list.
        /// </summary>
        private int _loadVersion;

        /// <summary>
        ///   Whether or not the view model is busy.
        /// </summary>
        private bool _isBusy;

        /// <summary>
        ///   Whether or not the view model is busy.
        /// </summary>
        public bool IsBusy
        {
            get { return _isBusy; }
            protected set { SetProperty(ref _isBusy, value); }
        }

        /// <summary>
        ///   Internal backing store for <see cref="BusyMessage" />.
        /// </summary>
        private string _busyMessage;

        /// <summary>
        ///   The message displayed underneath the loading bar when the view model is busy.
        /// </summary>
        public string BusyMessage
        {
            get { return _busyMessage; }
            protected set { SetProperty(ref _busyMessage, value); }
        }

        /// <summary>
        ///   All of the registry backups available to restore.
        /// </summary>
        public ReadOnlyObservableCollection<RegistryBackupInfoViewModel> Backups { get; private set; }

        /// <summary>
        ///   Initialize a new instance of <see cref = "RegistryBackupListViewModel" />.
        /// </summary>
        /// <param name = "registryBackupService">
        ///   The service used to handle registry backup requests.
        /// </param>
        public RegistryBackupListViewModel(IRegistryBackupService registryBackupService)
        {
            _registryBackupService = registryBackupService;
            _backups = new ObservableCollection<RegistryBackupInfoViewModel>();
            // The wrapper follows the inner collection, so later additions reach the view without
            // reassigning Backups.
            Backups = new ReadOnlyObservableCollection<RegistryBackupInfoViewModel>(_backups);

            // Returns at the first await, so right after construction IsBusy can still be true and
            // the list empty until the service answers.
            LoadBackups();
        }

        /// <summary>
        ///   Loads the info for all of the registry backups and makes them available to choose from.
        /// </summary>
        public async void LoadBackups()
        {
            var version = ++_loadVersion;
            IsBusy = true;
            BusyMessage = string.Empty;
            // Clearing first makes a reload replace earlier entries rather than append to them.
            _backups.Clear();

            try
            {
                var backups = await _registryBackupService.GetBackupsAsync();
                // A null result leaves the list empty; a newer load fills the list itself.
                if (backups != null && version == _loadVersion)
                {
                    // Newest first using created datestamp.
                    _backups.AddRange(backups.OrderByDescending(b => b.CreatedTime)
                                             .Select(b => new RegistryBackupInfoViewModel(b)));
                }
            }
            catch (Exception)
            {
                // A failed load leaves the list empty.
            }
            finally
            {
                if (version == _loadVersion)
                {
                    IsBusy = false;
                }
            }
        }
    }
}
