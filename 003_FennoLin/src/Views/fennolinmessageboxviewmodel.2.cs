/*
 * Holds the bindable text, visibility, alignment and checkbox command for the message dialog, and
 * raises change notifications so bindings refresh. Each setter stores its value and then calls
 * OnPropertyChanged with the property's name, which notifies every subscriber to PropertyChanged.
 */
using Prism.Commands;
using System.ComponentModel;
using System.Windows;

namespace FennoLin.Views
{
    public class FennolinMessageBoxViewModel : INotifyPropertyChanged
    {
        private string _winTitle;

        public string WindowTitle
        {
            get { return _winTitle; }
            set
            {
                _winTitle = value;
                // Setters notify even when the new value equals the old one, so assigning the same
                // title again still triggers a binding update.
                OnPropertyChanged("WindowTitle");
            }
        }

        private string _messTitle;

        public string MessageTitle
        {
            get { return _messTitle; }
            set
            {
                _messTitle = value;
                OnPropertyChanged("MessageTitle");
            }
        }


        private string _messSubtitle;

        public string MessageSubtitle
        {
            get { return _messSubtitle; }
            set
            {
                _messSubtitle = value;
                OnPropertyChanged("MessageSubtitle");
            }
        }

        private string _okButtonText;

        public string OkButtonText
        {
            get { return _okButtonText; }
            set
            {
                _okButtonText = value;
                OnPropertyChanged("OkButtonText");
            }
        }

        /// <summary>
        /// ShowDialog sets this to the caller's clarification text; whether it is seen depends on
        /// OkButtonClarificationVisibility.
        /// </summary>
        private string _okButtonClarificationText;

        public string OkButtonClarificationText
        {
            get { return _okButtonClarificationText; }
            set
            {
                _okButtonClarificationText = value;
                OnPropertyChanged("OkButtonClarificationText");
            }
        }

        /// <summary>
        /// Visibility fields start at the enum's zero value, Visible, so a view model built without
        /// setting them shows every panel, the checkbox and the clarification line.
        /// </summary>
        private Visibility _okButtonClarificationVisibility;

        public Visibility OkButtonClarificationVisibility
        {
            get { return _okButtonClarificationVisibility; }
            set
            {
                _okButtonClarificationVisibility = value;
                OnPropertyChanged("OkButtonClarificationVisibility");
            }
        }

        private Visibility _okPanelVisibility;

        public Visibility OKPanelVisibility
        {
            get { return _okPanelVisibility; }
            set
            {
                _okPanelVisibility = value;
                OnPropertyChanged("OKPanelVisibility");
            }
        }

        private Visibility _okCancelPanelVisibility;

        public Visibility OKCancelPanelVisibility
        {
            get { return _okCancelPanelVisibility; }
            set
            {
                _okCancelPanelVisibility = value;
                OnPropertyChanged("OKCancelPanelVisibility");
            }
        }

        private Visibility _checkBoxVisibility;

        public Visibility CheckBoxVisibility
        {
            get { return _checkBoxVisibility; }
            set
            {
                _checkBoxVisibility = value;
                OnPropertyChanged("CheckBoxVisibility");
            }
        }

        /// <summary>
        /// Holds null when the dialog is shown without a checkbox action, and a null bound command
        /// means clicking the checkbox runs nothing.
        /// </summary>
        private DelegateCommand<bool?> _checkBoxCommand;

        public DelegateCommand<bool?> CheckBoxCommand
        {
            get { return _checkBoxCommand; }
            set
            {
                _checkBoxCommand = value;
                OnPropertyChanged("CheckBoxCommand");
            }
        }

        private string _checkBoxText;

        public string CheckBoxText
        {
            get { return _checkBoxText; }
            set
            {
                _checkBoxText = value;
                OnPropertyChanged("CheckBoxText");
            }
        }

        /// <summary>
        /// Defaults to false; ShowDialog fills it from the caller's checkBoxState before the window
        /// is shown.
        /// </summary>
        private bool _checkBoxState;

        public bool CheckBoxState
        {
            get { return _checkBoxState; }
            set
            {
                _checkBoxState = value;
                OnPropertyChanged("CheckBoxState");
            }
        }

        /// <summary>
        /// Defaults to Left, the enum's zero value, unless set; ShowDialog passes Center when the
        /// caller gives no alignment.
        /// </summary>
        private TextAlignment _horizontalTextAlignment;

        public TextAlignment HorizontalTextAlignment
        {
            get { return _horizontalTextAlignment; }
            set
            {
                _horizontalTextAlignment = value;
                OnPropertyChanged("HorizontalTextAlignment");
            }
        }

        private string _cancelButtonText;

        public string CancelButtonText
        {
            get { return _cancelButtonText; }
            set
            {
                _cancelButtonText = value;
                OnPropertyChanged("CancelButtonText");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The name passed in must match the property name exactly, or listeners that match on the
        /// name will not refresh that property.
        /// </summary>
        protected void OnPropertyChanged(string name)
        {
            // Copying the delegate to a local first means a subscriber removed on another thread
            // between the null check and the call cannot cause a null invocation.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}
