/*
 * Wraps one installed-application model for the uninstall list. Most properties pass straight
 * through to the model, Selected is the only state the view can change, and the icon is fetched
 * from the uninstaller service after construction.
 */
using Services.Interfaces.Uninstaller;
using Services.Model.Uninstaller;
using Prism.Mvvm;
using System.Windows.Media;
using FennoLin.Utils;
using System;

namespace FennoLin.ViewModels.Uninstall
{
    public class InstalledAppViewModel : BindableBase
    {
        private IUninstallerService _uninstallerService;
        private ImageSource _icon;
        private bool isSelected;

        public InstalledAppViewModel(InstalledAppModel model, IUninstallerService uninstallerService)
        {
            Model = model;
            _uninstallerService = uninstallerService;
            // The icon lookup is queued on the UI dispatcher instead of running inside the
            // constructor, so Icon returns null until that work runs. A change notification is
            // raised for Icon once the field is assigned. Metro apps skip the lookup,
            // and their Icon stays null.
            System.Windows.Application.Current.Dispatcher.BeginInvoke((System.Delegate)new System.Action(() =>
            {
                if (!this.IsMetroApp)
                {
                    ImageSource imageSource = _uninstallerService.GetApplicationIcon(this.Model.IconPath);
                    SetProperty(ref this._icon, imageSource, nameof(Icon));
                }
            }), Array.Empty<object>());
        }

        /// <summary>
        /// The private setter fixes the model for the lifetime of this view model, and the
        /// pass-through properties read it on every access.
        /// </summary>
        public InstalledAppModel Model { get; private set; }

        public string Name
        {
            get { return Model.Name; }
        }

        public ImageSource Icon
        {
            get { return _icon; }
        }

        public ulong Size
        {
            get { return (ulong)Model.Size; }
        }

        public string Version
        {
            get { return Model.Version; }
        }

        public string Publisher
        {
            get { return Model.Publisher; }
        }

        public string IconPath
        {
            get { return Model.IconPath; }
        }

        public DateTime InstallDate
        {
            get { return Model.InstallDate; }
        }

        public string InstallLocation
        {
            get { return Model.InstallLocation; }
        }

        public DateTime? LastUsedTime
        {
            get { return Model.LastUseTime; }
        }

        public string Website
        {
            get { return Model.Website; }
        }

        public string UninstallString
        {
            get { return Model.UninstallString; }
        }

        public bool Selected
        {
            get { return isSelected; }
            // SetProperty raises PropertyChanged only when the selection actually changes.
            set { SetProperty(ref isSelected, value); }
        }

        public string Description
        {
            get { return Model.Description; }
        }

        public bool CanRepair
        {
            get { return Model.CanRepair; }
        }

        public bool CanModify
        {
            get { return Model.CanModify; }
        }

        public bool IsMetroApp
        {
            get { return Model.IsMetroApp; }
        }
    }
}
