/*
 * Presents one source of startup items to the UI. The injected IStartupOptimizerService supplies
 * the list, and this view model exposes it with a selection, a details text, a count and a busy
 * flag. Enable, disable and delete follow the same path: set IsBusy, call the service, then
 * LoadItems, which replaces the list and clears IsBusy at its end. Command availability comes from
 * the constructor flags plus the current SelectedItem, which three of the commands observe.
 */
using Prism.Commands;
using Prism.Mvvm;
using Services;
using Services.Interfaces;
using Services.Models;
using Services.Reporsitories.Interfaces;
using Services.StartupOptimizer;
using Services.StartupOptimizer.ChromiumBase;
using Services.Utils;
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using FennoLin.Interfaces;

namespace FennoLin.ViewModels
{
    public class AppStartupOptimizerViewModel : BindableBase, IAppStartupOptimizerViewModel
    {
        readonly IInteractionService _userInteractionService;
        readonly IStartupOptimizerService _startupItemsService;
        readonly IStartupOptimizerFilesRepository _startupOptimizerFilesRepository;
        /// <summary>
        /// This is fixed at construction. It gates RemoveItemCommand and is exposed through
        /// CanDelete.
        /// </summary>
        readonly bool _canItemsBeRemoved;
        readonly bool _canRestoreAndQuarantine;
        readonly bool _compareWithSpywareDatabase;
        string _browserName;

        StartupItem _selectedItem;
        string _selectedItemDetails;

        /// <summary>
        /// whether to disable buttons on UI and display progress
        /// </summary>
        public bool IsBusy { get; private set; }

        /// <summary>shows number of items displayed on the screen</summary>
        public int StartupItemsCount { get; set; }

        /// <summary>
        /// selected item on UI
        /// </summary>
        public StartupItem SelectedItem
        {
            get { return _selectedItem; }
            set
            {
                // Comparing by reference avoids raising PropertyChanged, and re-querying the
                // observing commands, when the same item is assigned again.
                if (_selectedItem != value)
                {
                    _selectedItem = value;
                    // Details is updated only for a non-null item, so clearing the selection
                    // leaves the last details text in place.
                    if (_selectedItem != null)
                        Details = _selectedItem.Details;
                    // Raising this makes Prism re-query CanExecute on the three commands
                    // registered with ObservesProperty(() => SelectedItem).
                    OnPropertyChanged(() => SelectedItem);
                }
            }
        }

        public string Details
        {
            get
            {
                return _selectedItemDetails;
            }
            set
            {
                _selectedItemDetails = value;
                OnPropertyChanged(() => Details);
            }
        }


        public bool IsBrowserInstalled
        {
            get
            {
                // This is true for any service that is not Chromium-based, so only Chromium
                // sources can report a missing browser. The as-cast cannot yield null here because
                // the is-check has already passed.
                return !(_startupItemsService is ChromiumStartupOptimizerServiceBase) ||
                    (_startupItemsService as ChromiumStartupOptimizerServiceBase).IsBrowserInstalled();
            }
        }

        public string BrowserName
        {
            get { return _browserName; }
        }

        /// <summary>
        /// Listed startup items on UI
        /// </summary>
        public System.Collections.Generic.IEnumerable<StartupItem> StartupItems { get; private set; }

        public ICommand EnableItemCommand { get; private set; }
        public ICommand DisableItemCommand { get; private set; }
        public ICommand RemoveItemCommand { get; private set; }
        public ICommand OpenEdgeCommand { get; private set; }

        public string OptimizerDescription { get; private set; }

        public string OptimizerDescriptionLineTwo { get; private set; }

        public bool CanDelete
        {
            get { return _canItemsBeRemoved; }
        }

        public AppStartupOptimizerViewModel(
            IInteractionService userInteractionService,
            IStartupOptimizerService startupOptimizerService,
            IReminderService reminderService,
            IStartupOptimizerFilesRepository startupOptimizerFilesRepository,
            bool canItemsBeRemoved,
            bool canRestoreAndQuarantine,
            bool compareWithSpywareDatabase,
            string optimizerDescription,
            string optimizerDescriptionLineTwo,
            string browserName
            )
        {
            _userInteractionService = userInteractionService;
            _startupItemsService = startupOptimizerService;
            _startupOptimizerFilesRepository = startupOptimizerFilesRepository;
            _browserName = browserName;

            _canItemsBeRemoved = canItemsBeRemoved;
            _canRestoreAndQuarantine = canRestoreAndQuarantine;
            _compareWithSpywareDatabase = compareWithSpywareDatabase;

            // The list starts empty so that bindings and the count see zero items before the first
            // LoadItems.
            StartupItems = new System.Collections.Generic.List<StartupItem>();
            // Enable and Disable share EnableSelectedItem and differ only by its bool argument.
            EnableItemCommand = new DelegateCommand(() => EnableSelectedItem(), CanExecuteEnableItem).ObservesProperty(() => SelectedItem);
            DisableItemCommand = new DelegateCommand(() => EnableSelectedItem(false), CanExecuteDisableItem).ObservesProperty(() => SelectedItem);
            RemoveItemCommand = new DelegateCommand(DeleteSelectedItem, CanExecuteRemoveItem).ObservesProperty(() => SelectedItem);
            // This command is not linked to any property, so a later change in Edge's installation
            // is not signalled by this view model.
            OpenEdgeCommand = new DelegateCommand(ExecuteOpenEdgeClick, CanExecuteOpenEdgeClick);

            OptimizerDescription = optimizerDescription;
            OptimizerDescriptionLineTwo = optimizerDescriptionLineTwo;
        }

        bool CanExecuteOpenEdgeClick()
        {
            return RegistryUtils.IsEdgeInstalled();
        }

        void ExecuteOpenEdgeClick()
        {
            // The CanExecute condition is checked again because Execute can be invoked directly,
            // without the UI having checked first.
            if (!CanExecuteOpenEdgeClick())
                throw new InvalidOperationException();
            try
            {
                // Edge is launched through its URI protocol handler rather than an executable
                // path, and any exception from Process.Start leads to the warning dialog.
                Process.Start("microsoft-edge:about:blank");
            }
            catch (Exception)
            {
                MessageBox.Show("We ware not able to open Edge browser!", "Unable to open Edge!", MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Load startup items. by calling service and save result into startup items in viewmodel
        /// </summary>
        async internal Task LoadItems()
        {
            IsBusy = true;
            OnPropertyChanged(() => IsBusy);

            // Setting the list to null and notifying first makes bound lists drop their contents
            // while the service call is pending.
            StartupItems = null;
            OnPropertyChanged(() => StartupItems);

            StartupItems = await _startupItemsService.GetItemsAsync();
            OnPropertyChanged(() => StartupItems);

            // GetItemsAsync must return a non-null sequence, since Count() is called on it
            // directly.
            StartupItemsCount = StartupItems.Count();
            OnPropertyChanged(() => StartupItemsCount);

            // IsBusy is cleared only here, so callers that set it rely on LoadItems finishing to
            // release the UI.
            IsBusy = false;
            OnPropertyChanged(() => IsBusy);
        }

        bool CanExecuteEnableItem()
        {
            // Enable applies only to a disabled item and Disable only to an enabled one, so at
            // most one of the two can execute for a given selection.
            return SelectedItem != null && !SelectedItem.IsEnabled && _canRestoreAndQuarantine;
        }

        bool CanExecuteDisableItem()
        {
            return SelectedItem != null && SelectedItem.IsEnabled && _canRestoreAndQuarantine;
        }

        bool CanExecuteRemoveItem()
        {
            // Removal ignores IsEnabled, so any selected item can be deleted when the constructor
            // allowed it.
            return _canItemsBeRemoved && SelectedItem != null;
        }

        /// <summary>
        /// This is async void so it can back a DelegateCommand action. Nothing awaits it, so the
        /// command returns at the first await.
        /// </summary>
        async void EnableSelectedItem(bool isEnabled = true)
        {
            IsBusy = true;
            OnPropertyChanged(() => IsBusy);

            if (isEnabled) await _startupItemsService.EnableItemAsync(SelectedItem);
            else await _startupItemsService.DisableItemAsync(SelectedItem);

            // The item is captured before the reload so it can be assigned again afterwards. The
            // setter refreshes Details only if the current SelectedItem is a different reference.
            var tmp = SelectedItem;
            await LoadItems();
            // The restored object is the instance from before the reload, not one taken from the
            // new list.
            SelectedItem = tmp;
        }

        async void DeleteSelectedItem()
        {
            // Nothing changes if the user declines. IsBusy is set only after confirmation, so the
            // UI stays usable while the dialog is open.
            var confirm = await _userInteractionService.ShowConfirmationAsync("Are you sure you want to delete this item?",
  "Confirmation");
            if (!confirm)
                return;
            IsBusy = true;
            OnPropertyChanged(() => IsBusy);
            // Unlike enable and disable, no item is reselected after deletion.
            await _startupItemsService.DeleteItemAsyc(SelectedItem);
            await LoadItems();
        }
    }
}
