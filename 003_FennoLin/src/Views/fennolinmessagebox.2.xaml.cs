/*
 * Shows a modal, custom-styled message dialog and reports how it was dismissed. The static
 * ShowDialog chooses the button panels from the dialog type and fills a
 * FennolinMessageBoxViewModel that becomes the data context. It then opens the window centred on
 * screen, owned by the main window, and waits until it closes. The OK, Cancel and X handlers each
 * store a value in Result before closing, so the caller reads that value once ShowDialog returns.
 */
using Prism.Commands;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace FennoLin.Views
{
    /// <summary>
    /// Interaction logic for FennolinMessageBox.xaml
    /// </summary>
    public partial class FennolinMessageBox : Window
    {
        /// <summary>
        /// Starts as Closed, so a dialog shut by any path other than the OK or Cancel handlers
        /// still reports Closed.
        /// </summary>
        public FennoLinMessageBoxResult Result { get; set; } = FennoLinMessageBoxResult.Closed;

        public FennolinMessageBox()
        {
            InitializeComponent();
        }

        private void X_Click(object sender, RoutedEventArgs e)
        {
            this.Result = FennoLinMessageBoxResult.Closed;
            this.Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            this.Result = FennoLinMessageBoxResult.Cancel;
            this.Close();
        }

        /// <summary>
        /// DragMove needs the left mouse button to be down, which holds here because it runs from
        /// the left-button-down handler; it lets the user move the window by dragging the grid.
        /// </summary>
        private void Grid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.DragMove();
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            this.Result = FennoLinMessageBoxResult.OK;
            this.Close();
        }

        public static FennoLinMessageBoxResult ShowDialog(string windowTitle, string messageTitle, string messageSubtitle = "", FennoLinMessageBoxType type = FennoLinMessageBoxType.OK,
            string okButtonText = "OK", bool showCheckBox = false, bool checkBoxState = false, string checkBoxText = "",
            Action<bool?> checkBoxClickAction = null, double width = 600, double height = 265,
            TextAlignment horizontalTextAlignment = TextAlignment.Center, string cancelButtonText = "Cancel", string okClarificationText = null)
        {
            var okPanelVisibility = Visibility.Collapsed;
            var okCancelPanelVisibility = Visibility.Collapsed;

            // Only OK and OKCancel make a panel visible; any other type value leaves both panels
            // collapsed, so no button panel shows.
            switch (type)
            {
                case FennoLinMessageBoxType.OK:
                    okPanelVisibility = Visibility.Visible;
                    break;
                case FennoLinMessageBoxType.OKCancel:
                    okCancelPanelVisibility = Visibility.Visible;
                    break;
            }

            // A null checkBoxClickAction gives a null command, and the clarification line is
            // hidden only for null text, so an empty string still shows it.
            var viewModel = new FennolinMessageBoxViewModel
            {
                WindowTitle = windowTitle,
                MessageTitle = messageTitle,
                MessageSubtitle = messageSubtitle,
                OkButtonText = okButtonText,
                OKPanelVisibility = okPanelVisibility,
                OKCancelPanelVisibility = okCancelPanelVisibility,
                CheckBoxText = checkBoxText,
                CheckBoxState = checkBoxState,
                CheckBoxCommand = checkBoxClickAction != null ? new DelegateCommand<bool?>(checkBoxClickAction) : null,
                CheckBoxVisibility = showCheckBox ? Visibility.Visible : Visibility.Collapsed,
                HorizontalTextAlignment = horizontalTextAlignment,
                CancelButtonText = cancelButtonText,
                OkButtonClarificationText = okClarificationText,
                OkButtonClarificationVisibility = okClarificationText == null ? Visibility.Collapsed : Visibility.Visible
            };

            var window = new FennolinMessageBox
            {
                DataContext = viewModel,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                Owner = Application.Current.MainWindow,
                Width = width,
                Height = height
            };

            // Activates the main window again once the dialog closes, so focus goes back to it.
            window.Closed += (ss, ee) => { Application.Current.MainWindow.Activate(); };

            // Blocks until the window closes, by which time a click handler may have overwritten
            // the default Result.
            window.ShowDialog();

            return window.Result;
        }
    }
}
