/*
 * Drives the registry backup screen: the user picks backups from the inherited Backups list into
 * SelectedBackups, then deletes them, or restores one of them, after a confirmation dialog. Both
 * commands are enabled only while SelectedBackups holds at least one item, and any change to that
 * collection re-evaluates them. The selection is cleared whenever Backups changes, so it never
 * refers to items from an earlier load. A BackupSetsUpdatedEvent published elsewhere triggers a
 * reload on the UI thread.
 */
using Microsoft.Win32;
using System;
using Prism.Commands;
using Prism.Events;
using Services;
using Services.Definitions;
using Services.Interfaces;
using Services.Models;
using Services.Models.RegistryBackup;
using Services.Utils;
using FennoLin.Events;
using FennoLin.Infrastructure;
using FennoLin.Interfaces;
using FennoLin.Interfaces.ViewModels;
using FennoLin.Interactions;
using FennoLin.Utils;
using System.Net.Http;
using System.Windows;
using System.Collections.ObjectModel;
using System.Linq;

namespace FennoLin.ViewModels.RegistryBackup
{
    public class RegistryBackupMainViewModel : RegistryBackupListViewModel
    {
        #region Members

        private readonly IInteractionService _userInteractionService;
        private readonly IRegistryBackupService _registryBackupService;
        private readonly ILog _logger;
        private IEventAggregator _eventAggregator { get; set; }

        #endregion

        #region Public Properties

        public ObservableCollection<RegistryBackupInfoViewModel> SelectedBackups { get; private set; }

        #endregion

        #region Commands

        public DelegateCommand RestoreSelectedBackupCommand { get; private set; }

        public DelegateCommand DeleteSelectedBackupsCommand { get; private set; }

        #endregion

        #region Constructor

        public RegistryBackupMainViewModel(IRegistryBackupService registryBackupService,
            IInteractionService userInteractionService,
            IEventAggregator eventAgregator,
            ILog logger)
            : base(registryBackupService)
        {
            _registryBackupService = registryBackupService;
            _userInteractionService = userInteractionService;
            _logger = logger;
            _eventAggregator = eventAgregator;
            // ThreadOption.UIThread makes Prism run BackupSetsUpdated on the UI thread even when
            // the event is published from a background thread, so LoadBackups is never called from
            // the publisher's thread.
            _eventAggregator.GetEvent<BackupSetsUpdatedEvent>().Subscribe(BackupSetsUpdated, ThreadOption.UIThread);

            SelectedBackups = new ObservableCollection<RegistryBackupInfoViewModel>();
            // This handler refers to the two commands created below. That works because it only
            // runs once the collection changes, which happens after the constructor has finished.
            SelectedBackups.CollectionChanged += (s, e) =>
            {
                RestoreSelectedBackupCommand.RaiseCanExecuteChanged();
                DeleteSelectedBackupsCommand.RaiseCanExecuteChanged();
            };

            #region Create RestoreSelectedBackupCommand

            // Both commands share the same enablement rule: at least one selected backup.
            RestoreSelectedBackupCommand = new DelegateCommand(RestoreSelectedBackup, () =>
            {
                return SelectedBackups.Count > 0;
            });

            #endregion

            #region Create DeleteSelectedBackupsCommand

            DeleteSelectedBackupsCommand = new DelegateCommand(DeleteSelectedBackups, () =>
            {
                return SelectedBackups.Count > 0;
            });
            #endregion

            // Any change to Backups, including a reload, empties the selection. Clearing raises
            // CollectionChanged on SelectedBackups, which in turn re-evaluates and disables both
            // commands.
            ((System.Collections.Specialized.INotifyCollectionChanged)Backups).CollectionChanged += (s, e) => { UpdateSelectedBackups(); };
        }


        #endregion

        private void BackupSetsUpdated(bool updated)
        {
            // The current backup sets could have been updated on a background thread
            // need to perform backup call the UI
            if (updated == true)
            {
                LoadBackups();
            }
        }

        private async void DeleteSelectedBackups()
        {
            // The prompt shows the current count; for example, three selected backups gives
            // "delete the selected (3) backups?". If the user answers no, nothing else happens.
            var confimResult = await _userInteractionService.ShowConfirmationAsync(
                    $"Are you sure you want to delete the selected ({SelectedBackups.Count}) backups?", "Registry backup delete confirmation");

            if (confimResult)
            {
                IsBusy = true;
                BusyMessage = "Deleting backups...";

                try
                {
                    // Passes the underlying Backup models as a list. On a partial failure, the
                    // alert reports how many entries are in result.Errors.
                    var result = await _registryBackupService.DeleteBackupsAsync((from m in SelectedBackups select m.Backup).ToList());

                    if (result.Success)
                        await _userInteractionService.ShowAlertAsync("Selected registry backups deleted.", "Information");
                    else
                        await _userInteractionService.ShowAlertAsync($"Registry backups which could not be deleted: {result.Errors.Count}", "Information");
                }
                catch (Exception e)
                {
                    // Exceptions are logged, not shown. In every case the busy flag is then
                    // dropped and LoadBackups runs, which also clears the selection if it changes
                    // Backups.
                    _logger.Error("Error deleting backups", e);
                }

                IsBusy = false;
                LoadBackups();
            }
        }

        /// <summary>
        /// Restore works on a single backup: with exactly one selected it confirms and then
        /// restores SelectedBackups.First(), and any other count shows an alert instead. Unlike
        /// delete, no reload follows, and exceptions are only logged.
        /// </summary>
        private async void RestoreSelectedBackup()
        {
            if (SelectedBackups.Count == 1)
            {
                var confirmResult = await _userInteractionService.ShowConfirmationAsync("Are you sure you want to restore the selected backup?",
                    "Registry backup restore confirmation");

                if (confirmResult)
                {
                    IsBusy = true;
                    BusyMessage = "Restoring backup....";

                    try
                    {
                        var result = await _registryBackupService.RestoreBackupAsync(SelectedBackups.First().Backup);
                        if (result.Success)
                            await _userInteractionService.ShowAlertAsync("Registry backup restored.", "Information");
                        else
                            await _userInteractionService.ShowAlertAsync("Registry backup restore failed.", "Information");
                    }
                    catch (Exception e)
                    {
                        _logger.Error("Error deleting backups", e);
                    }

                    IsBusy = false;
                }
            }
            else
            {
                await _userInteractionService.ShowAlertAsync("You cannot restore more than one backup at a time", "Registry backup restore");
            }
        }

        private void UpdateSelectedBackups()
        {
            SelectedBackups.Clear();
        }
    }
}
