/*
 * Lists the installed Windows services and lets the user stop, start, refresh or open properties
 * for the selected one. The service list is a private observable collection exposed read-only, and
 * LoadWindowsServicesAsync replaces its contents and reselects the service named by the startup
 * optimizer. Stop and start each ask for confirmation, call the tools service, show its operation
 * status text if that text is not empty, and then reload the list. Whether they are enabled
 * follows the selected service's Status text.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Prism.Commands;
using Services;
using Services.Interfaces.AdvancedTools;
using FennoLin.Interfaces;
using FennoLin.Interfaces.ViewModels;

namespace FennoLin.ViewModels
{
    public class WindowsServicesViewModel : NavigationAwareViewModel
    {
        private readonly IInteractionService _interactionService;
        private readonly IStartupOptimizerViewModel _startupOptimizerViewModel;
        private readonly IWindowsServicesToolsService _windowsSrvToolsService;
        /// <summary>
        /// Only this class changes the list; views bind to WindowsServiceList, a read-only wrapper
        /// that passes its change notifications through.
        /// </summary>
        private readonly ObservableCollection<SystemItem> _servicesList = new ObservableCollection<SystemItem>();
        /// <summary>
        /// An auto-property, so each change is followed by an explicit OnPropertyChanged.
        /// </summary>
        public bool IsBusy { get; private set; }
        public ReadOnlyObservableCollection<SystemItem> WindowsServiceList { get; private set; }

        private SystemItem _selectedService;

        public SystemItem SelectedService
        {
            get { return _selectedService; }
            set
            {
                // Reassigning the same instance raises nothing, so the stop and start commands
                // re-evaluate only when a different item is chosen.
                if (_selectedService == value) return;

                _selectedService = value;
                OnPropertyChanged(() => SelectedService);
            }
        }

        /// <summary>
        ///     Handles action returning to previous view model
        /// </summary>
        public ICommand NavigateBackCommand { get; private set; }

        /// <summary>
        ///     Handles actions for manually disabling a windows service
        /// </summary>
        public ICommand StopServiceCommand { get; private set; }

        /// <summary>
        ///     Handles opearions of manual enabling a windows service
        /// </summary>
        public ICommand StartServiceCommand { get; private set; }

        /// <summary>
        ///     Refresh services list
        /// </summary>
        public ICommand RefreshServicesListCommand { get; private set; }

        public ICommand ShowServicePropertiesCommand { get; private set; }

        #region Class Methopds

        /// <summary>
        ///     Construtor
        /// </summary>
        /// <param name="windowsSrvToolsService"></param>
        /// <param name="interactionService"></param>
        /// <param name="startupOptimizerViewModel"></param>
        public WindowsServicesViewModel(IWindowsServicesToolsService windowsSrvToolsService, IInteractionService interactionService, IStartupOptimizerViewModel startupOptimizerViewModel)
        {
            _windowsSrvToolsService = windowsSrvToolsService;
            _interactionService = interactionService;
            _startupOptimizerViewModel = startupOptimizerViewModel;
            WindowsServiceList = new ReadOnlyObservableCollection<SystemItem>(_servicesList);
            NavigateBackCommand = this.CreateNavigationCommand<AdvancedToolsViewModel>();

            // The returned task is discarded, so the command does not wait for the refresh to
            // finish.
            RefreshServicesListCommand = new DelegateCommand(() => LoadWindowsServicesAsync());
            // Stop is enabled only for a selected service whose Status contains "Running", and
            // start only for one whose Status contains "Stopped". ObservesProperty re-checks both
            // whenever SelectedService changes.
            StopServiceCommand = new DelegateCommand(DisableServiceAsync, () => SelectedService != null && SelectedService.Status.Contains("Running")).ObservesProperty(() => SelectedService);
            StartServiceCommand = new DelegateCommand(EnableServiceAsync, () => SelectedService != null && SelectedService.Status.Contains("Stopped")).ObservesProperty(() => SelectedService);

            ShowServicePropertiesCommand = new DelegateCommand(ShowServiceProperties);

            // Init starts loading without awaiting it, so the constructor returns before the list
            // is filled.
            Init();
        }

        protected override void Init()
        {
            base.Init();
            LoadWindowsServicesAsync();
        }

        private async Task LoadWindowsServicesAsync()
        {
            IsBusy = true;
            OnPropertyChanged(() => IsBusy);
            // Because the list is cleared first, it stays empty while GetServicesAsync runs.
            _servicesList.Clear();
            _servicesList.AddRange(await _windowsSrvToolsService.GetServicesAsync());

            // FirstOrDefault gives null when no DisplayName matches, which clears the selection
            // and disables both commands.
            if (_startupOptimizerViewModel.SelectedServiceName != null)
                SelectedService = _servicesList.FirstOrDefault(s => s.DisplayName == _startupOptimizerViewModel.SelectedServiceName);

            IsBusy = false;
            OnPropertyChanged(() => IsBusy);
        }

        /// <summary>
        /// Declared async void, so the try/catch below is where its failures are handled; messages,
        /// including errors, are shown through ShowConfirmationAsync.
        /// </summary>
        private async void DisableServiceAsync()
        {
            if (_selectedService == null) return;

            if (!await _interactionService.ShowConfirmationAsync("Are you sure you want to stop selected service?", "Confirmation"))
                return;
            try
            {
                if (_selectedService != null)
                    await _windowsSrvToolsService.disableServiceAsync(
                        _selectedService.Key,
                        CancellationToken.None);

                // A non-empty operation status is treated as a failure and shown; the list is
                // reloaded either way.
                if (_windowsSrvToolsService.getOperationStatus() != "")
                    await _interactionService.ShowConfirmationAsync(
                        "Could not stop selected service! " + _windowsSrvToolsService.getOperationStatus(), "Error");

                await LoadWindowsServicesAsync();
            }
            catch (System.Exception ex)
            {
                // IsBusy is reset here because the failure may come from the reload after it has
                // already set IsBusy to true.
                IsBusy = false;
                OnPropertyChanged(() => IsBusy);
                await _interactionService.ShowConfirmationAsync(
                    "Could not stop selected service! " + ex.Message, "Error");
            }
        }

        private async void EnableServiceAsync()
        {
            if (_selectedService == null) return;

            if (!await _interactionService.ShowConfirmationAsync("Are you sure you want to start selected service?", "Confirmation"))
                return;

            // Uses the selected service's Key, as stopping does, and reloads after showing any
            // status message.
            await _windowsSrvToolsService.enableServiceAsync(_selectedService.Key, CancellationToken.None);

            if (_windowsSrvToolsService.getOperationStatus() != "")
                await _interactionService.ShowConfirmationAsync(
                    "Could not start selected service! " + _windowsSrvToolsService.getOperationStatus(), "Error");

            await LoadWindowsServicesAsync();
        }

        private void ShowServiceProperties()
        {
            if (SelectedService == null) return;

            // Passes the service Key, not its display name.
            _windowsSrvToolsService.ShowServiceProperties(SelectedService.Key);
        }
        #endregion
    }
}
