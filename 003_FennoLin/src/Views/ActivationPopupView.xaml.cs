/*
 * Loads the activation popup and, each time it is loaded, turns off resizing on whichever window
 * hosts it.
 */
#region

using System.Windows;
using System.Windows.Controls;
using System.Reactive.Linq;
using Services.Localization;

#endregion

namespace FennoLin.Views
{
    /// <summary>
    /// Interaction logic for ActivationPopupView.xaml
    /// </summary>
    public partial class ActivationPopupView : UserControl
    {
        public ActivationPopupView()
        {
            InitializeComponent();

            Loaded += OnLoad;
        }

        private void OnLoad(object sender, RoutedEventArgs e)
        {
            var window = Window.GetWindow(this);
            // GetWindow returns null when the control is not inside a window, and then nothing
            // changes.
            if (window != null)
            {
                window.ResizeMode = ResizeMode.NoResize;
            }
        }
    }
}
