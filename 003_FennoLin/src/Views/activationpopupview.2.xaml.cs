using System.Windows;
using System.Windows.Controls;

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
            this.Loaded += OnLoad;
        }

        private void OnLoad(object sender, RoutedEventArgs e)
        {
            // Setting the window resizeable=false after this "PopUp" usercontrol is loaded... 
            var win = Window.GetWindow(this);
            if (win != null)
            {
                win.ResizeMode = ResizeMode.NoResize;
            }
        }
    }
}
