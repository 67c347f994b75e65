/*
 * Window that closes on a button click and can be dragged by pressing the left mouse button on its
 * grid.
 */
using System.Windows;
using System.Windows.Input;


namespace FennoLin.Views
{
    /// <summary>
    /// Interaction logic for BelvarexUpgradeMessage.xaml
    /// </summary>
    public partial class BelvarexUpgradeMessage : Window
    {
        public BelvarexUpgradeMessage()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        public static void ShowMessage()
        {

        }

        private void Grid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove needs the left button held, which this event ensures.
            DragMove();
        }
    }
}
