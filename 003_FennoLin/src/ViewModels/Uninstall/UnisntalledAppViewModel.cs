/*
 * Tracks one app in an uninstall run and derives two visibility flags from its status, so the view
 * can bind to them instead of to the status itself.
 */
using Microsoft.Practices.ServiceLocation;
using Prism.Events;
using Prism.Mvvm;
using Services.Uninstaller;

namespace FennoLin.ViewModels.Uninstall
{
    public class UnisntalledAppViewModel : BindableBase
    {
        private UninstallAppStatus _status;
        private bool _showLoadIndicator;
        private bool _showResult;

        public string Name { get; set; }
  
        public UninstallAppStatus Status
        {
            get { return _status; }
            set
            {
                SetProperty(ref _status, value);
                // Each listed status sets both flags, so at most one of them is true: Uninstalling
                // shows only the load indicator, Success, Fail, and Other show only the result,
                // and StandBy hides both. A status outside these cases leaves both flags as they
                // were.
                switch (value)
                {
                    case UninstallAppStatus.Uninstalling:
                        ShowResult = false;
                        ShowLoadIndicator = true;
                        break;

                    case UninstallAppStatus.Success:
                    case UninstallAppStatus.Fail:
                    case UninstallAppStatus.Other:
                        ShowResult = true;
                        ShowLoadIndicator = false;
                        break;

                    case UninstallAppStatus.StandBy:
                        ShowResult = false;
                        ShowLoadIndicator = false;
                        break;
                }
            }
        }

        public bool ShowLoadIndicator
        {
            get { return _showLoadIndicator; }
            set { SetProperty(ref _showLoadIndicator, value); }
        }

        public bool ShowResult
        {
            get { return _showResult; }
            set { SetProperty(ref _showResult, value); }
        }
    }
}
