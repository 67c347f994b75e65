/*
 * Progress window whose Value property raises PropertyChanged, so bindings can follow a download's
 * progress. Its four text properties instead read and write named text elements of the XAML
 * directly. Callers set these properties to change what the window shows.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace FennoLin.Views.AppUpdate
{
    /// <summary>
    /// Interaction logic for SpywareDatabaseDownloadView.xaml
    /// </summary>
    public partial class SpywareDatabaseDownloadView : Window, INotifyPropertyChanged
    {
        private double _value;

        public double Value
        {
            get { return _value; }
            set
            {
                _value = value;
                // The event is raised on every set, even when the new value equals the old one.
                OnPropChanged("Value");
            }
        }

        /// <summary>
        /// This and the next three properties pass straight through to named controls, so they
        /// raise no change notification and must be used on the UI thread.
        /// </summary>
        public string Message
        {
            get { return message.Text; }
            set { message.Text = value; }
        }
        public string MessageTitle
        {
            get { return title.Text; }
            set { title.Text = value; }
        }
        public string Details
        {
            get { return details.Text; }
            set { details.Text = value; }
        }
        public string ErrorMessage
        {
            get { return error.Text; }
            set { error.Text = value; }
        }

        public SpywareDatabaseDownloadView()
        {
            InitializeComponent();
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropChanged(string name)
        {
            // The event is null when nothing has subscribed, for example before any binding
            // attaches.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}
