/*
 * The part of the scan-and-repair view model that the other parts use and none declares: whether
 * the copy is licensed, the new-version popup after a scan, and the state the scan, fix and
 * completion stages share.
 */
using System.Collections.ObjectModel;
using Prism.Mvvm;
using FennoLin.Interfaces.ViewModels;

namespace FennoLin.ViewModels
{
    internal partial class ScanRepairViewModel : BindableBase, IScanRepairViewModel
    {
        private bool _showNewVersionPopupAfterScan;
        private string _statusMessage;
        private bool _isFreeScan;
        private string _hijacksCount;

        /// <summary>Taken while the shared software check is looked up or started, so two scans arriving together start one.</summary>
        private readonly object _softwareGate = new object();

        /// <summary>True for a licensed copy; set from the licence check when the view model is made and after an activation.</summary>
        public bool IsActivated
        {
            get { return _isActivated; }
            set { SetProperty(ref _isActivated, value); }
        }

        /// <summary>Set by the update check so the new-version popup shows once the running scan ends.</summary>
        public bool ShowNewVersionPopupAfterScan
        {
            get { return _showNewVersionPopupAfterScan; }
            set { SetProperty(ref _showNewVersionPopupAfterScan, value); }
        }

        /// <summary>The line under the results: what the clean did, with a note on browsers that stayed open.</summary>
        public string StatusMessage
        {
            get { return _statusMessage; }
            set { SetProperty(ref _statusMessage, value); }
        }

        public bool ShowActivation
        {
            get { return _showActivation; }
            set { SetProperty(ref _showActivation, value); }
        }

        public bool ShowActivationCheckbox
        {
            get { return _showActivationCheckbox; }
            set { SetProperty(ref _showActivationCheckbox, value); }
        }

        public bool IsFreeScan
        {
            get { return _isFreeScan; }
            set { SetProperty(ref _isFreeScan, value); }
        }

        public string HijacksCount
        {
            get { return _hijacksCount; }
            set { SetProperty(ref _hijacksCount, value); }
        }

        /// <summary>The folders and files the user added to the scan; the selected ones are scanned.</summary>
        public ObservableCollection<CustomScanLocationViewModel> CustomScanLocations
        {
            get { return _customScanLocations; }
            set { SetProperty(ref _customScanLocations, value); }
        }
    }
}
