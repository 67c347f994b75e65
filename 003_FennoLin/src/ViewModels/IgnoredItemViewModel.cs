/*
 * Holds one ignored entry's selection flag and display fields for data binding; each setter uses
 * Prism's SetProperty, which stores the value and raises PropertyChanged only when it differs from
 * the current one.
 */
using System;
using Prism.Mvvm;
namespace FennoLin.ViewModels
{
    public class IgnoredItemViewModel : BindableBase
    {
        private bool _isSelected;
        private string _type;
        private string _path;
        private string _detail;

        public bool IsSelected
        {
            get { return _isSelected; }
            set { SetProperty(ref _isSelected, value); }
        }

        public string Type
        {
            get { return _type; }
            set { SetProperty(ref _type, value); }
        }

        public string Path
        {
            get { return _path; }
            set { SetProperty(ref _path, value); }
        }

        public string Detail
        {
            get { return _detail; }
            set { SetProperty(ref _detail, value); }
        }

        /// <summary>
        /// Unlike the other properties, Id raises no change notification, so a bound view won't
        /// refresh if it is reassigned.
        /// </summary>
        public string Id { get; set; }
    }
}
