/*
 * Holds one open browser for the pre-scan popup. It keeps the browser's display name, its process
 * name and the error type name used to match scan errors, plus two flags that the popup reads and
 * sets.
 */
using Prism.Mvvm;
using FennoLin.Utils;

namespace FennoLin.ViewModels
{
    public class OpenBrowserViewModel : BindableBase
    {
        private string _name;

        private string _processName;

        private string _settingsPropertyName;

        private bool _isClosed;
        private bool _shouldClose;

        /// <summary>
        /// Copies the ProcessUtils model. ShouldClose starts true, so every browser is ticked for
        /// closing, and IsClosed stays false until the popup closes that process.
        /// </summary>
        public OpenBrowserViewModel(ProcessUtils.OpenBrowserModel openBrowserModel)
        {
            Name = openBrowserModel.DisplayName;
            ProcessName = openBrowserModel.ProcessName;
            MachineErrorTypeName = openBrowserModel.MachineErrorTypeName;
            IsClosed = false;
            ShouldClose = true;
        }

        public string Name
        {
            get
            {
                return _name;
            }

            set
            {
                SetProperty(ref _name, value);
            }
        }

        public string ProcessName
        {
            get
            {
                return _processName;
            }

            set
            {
                SetProperty(ref _processName, value);
            }
        }

        /// <summary>
        /// Stored in _settingsPropertyName. BeforeScanPopupViewModel tests whether a lowercased
        /// error type name contains this value.
        /// </summary>
        public string MachineErrorTypeName
        {
            get
            {
                return _settingsPropertyName;
            }

            set
            {
                SetProperty(ref _settingsPropertyName, value);
            }
        }

        public bool ShouldClose
        {
            get
            {
                return _shouldClose;
            }

            set
            {
                SetProperty(ref _shouldClose, value);
            }
        }

        public bool IsClosed
        {
            get
            {
                return _isClosed;
            }

            set
            {
                SetProperty(ref _isClosed, value);
            }
        }
    }
}
