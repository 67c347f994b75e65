/*
 * Holds the text, visibility and checkbox settings that the message box window binds to. Every
 * setter stores its value and then raises PropertyChanged with the property's name, even when the
 * value is unchanged, so the string literals must match the property names for bindings to update.
 * ShowDialog fills every property through an object initializer before the window is shown.
 */
using FennoLin.Models;
using System.ComponentModel;
using System.Windows;
using Prism.Commands;

namespace FennoLin.Views
{
    public class FennolinMessageBoxViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        public FennolinMessageBoxViewModel()
        {
        }

        private string _winTitle;

        public string WindowTitle
        {
            get { return _winTitle; }
            set
            {
                _winTitle = value;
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

        /// <summary>
        /// ShowDialog passes an empty string here by default, not null.
        /// </summary>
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
        /// Extra text shown with the OK button; ShowDialog makes it visible only when this text is
        /// non-null.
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
        /// Visibility fields start at Visible, the enum's zero value, so a caller that builds this
        /// model directly must collapse unused parts itself.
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

        /// <summary>
        /// ShowDialog sets at most one of this and OKCancelPanelVisibility to Visible, chosen by
        /// the message box type.
        /// </summary>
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

        private DelegateCommand<bool?> _checkBoxCommand;

        /// <summary>
        /// Null when ShowDialog got no checkbox action; otherwise a Prism DelegateCommand that
        /// passes the checkbox's nullable bool to that action.
        /// </summary>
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

        private bool _checkBoxState;

        /// <summary>
        /// Starting checkbox state, taken from the checkBoxState argument.
        /// </summary>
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
        /// Alignment of the message text, centered unless the caller passes another value.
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

        /// <summary>
        /// Never null when set by ShowDialog, which substitutes the localized cancel text.
        /// </summary>
        public string CancelButtonText
        {
            get { return _cancelButtonText; }
            set
            {
                _cancelButtonText = value;
                OnPropertyChanged("CancelButtonText");
            }
        }

        protected void OnPropertyChanged(string name)
        {
            // Copying the delegate first means a subscriber removed between the null check and the
            // call cannot cause a null reference.
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}
