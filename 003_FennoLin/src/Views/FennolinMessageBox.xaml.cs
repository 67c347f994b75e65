/*
 * Implements a custom modal message box. The static ShowDialog packs its arguments into an
 * FennolinMessageBoxViewModel, opens a new window bound to it, blocks until the window closes and
 * returns Result. The OK, Cancel and X handlers each record their answer in Result before closing.
 * Result starts as Closed, so any other way of closing the window also yields Closed.
 */
using Prism.Events;
using System;
using System.Windows;
using System.Windows.Input;
using FennoLin.Utils;
using System.Windows.Threading;
using Autofac;
using Services.Localization;
using Prism.Commands;
using System.Windows.Controls;

namespace FennoLin.Views
{
    /// <summary>
    /// Interaction logic for FennolinMessageBox.xaml
    /// </summary>
    public partial class FennolinMessageBox : Window
    {
        private void X_Click(object sender, RoutedEventArgs e)
        {
            Result = FennoLinMessageBoxResult.Closed;
            this.Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Result = FennoLinMessageBoxResult.Cancel;
            this.Close();
        }

        /// <summary>
        /// Lets the user drag the window by pressing the left mouse button anywhere on the grid.
        /// </summary>
        private void Grid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.DragMove();
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            Result = FennoLinMessageBoxResult.OK;
            this.Close();
        }
        public FennoLinMessageBoxResult Result { get; set; } = FennoLinMessageBoxResult.Closed;

        public FennolinMessageBox()
        {
            this.InitializeComponent();
        }

        public static FennoLinMessageBoxResult ShowDialog(string windowTitle, string messageTitle, string messageSubtitle = "", FennoLinMessageBoxType type = FennoLinMessageBoxType.OK, string okButtonText = "OK", bool showCheckBox = false, bool checkBoxState = false, string checkBoxText = "", Action<bool?> checkBoxClickAction = null, double width = 600, double height = 265, TextAlignment horizontalTextAlignment = TextAlignment.Center, string cancelButtonText = null, string okClarificationText = null)
        {
            // Only OK and OKCancel show a button panel; any other type value leaves both panels
            // collapsed.
            Visibility okPanel = Visibility.Collapsed;
                Visibility okCancelPanel = Visibility.Collapsed;

                switch (type)
                {
                    case FennoLinMessageBoxType.OK:
                        okPanel = Visibility.Visible;
                        break;
                    case FennoLinMessageBoxType.OKCancel:
                        okCancelPanel = Visibility.Visible;
                        break;
                }

            // The checkbox command exists only when an action is given. The Cancel text falls back
            // to the localized Legacy.Dialog.Cancel string. The clarification line shows whenever
            // its text is non-null, even when that text is empty.
            var viewModel = new FennolinMessageBoxViewModel
            {
                WindowTitle = windowTitle,
                MessageTitle = messageTitle,
                MessageSubtitle = messageSubtitle,
                OkButtonText = okButtonText,
                OKPanelVisibility = okPanel,
                OKCancelPanelVisibility = okCancelPanel,
                CheckBoxText = checkBoxText,
                CheckBoxState = checkBoxState,
                CheckBoxCommand = checkBoxClickAction != null ? new DelegateCommand<bool?>(checkBoxClickAction) : null,
                CheckBoxVisibility = showCheckBox ? Visibility.Visible : Visibility.Collapsed,
                HorizontalTextAlignment = horizontalTextAlignment,
                CancelButtonText = cancelButtonText ?? Loc.T("Legacy.Dialog.Cancel"),
                OkButtonClarificationText = okClarificationText,
                OkButtonClarificationVisibility = okClarificationText == null 
                    ? Visibility.Collapsed 
                    : Visibility.Visible
            };

            

            // Width is fixed, while height starts at the given minimum and grows with the content;
            // making the main window the owner keeps this window above it.
            var win = new FennolinMessageBox
            {
                DataContext = viewModel,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                Owner = Application.Current.MainWindow,
                Width = width,
                MinHeight = height,
                SizeToContent = SizeToContent.Height,
            };

            win.Closed += (ss, ee) => // somehow we lose focus
                                      Application.Current.MainWindow.Activate();

            // This is the Window instance method, not the static overload; it blocks until a
            // button handler or the user closes the window.
            win.ShowDialog();

            return win.Result;
        }
    }
}
