/*
 * Window whose code-behind loads its markup through InitializeComponent and closes the window when
 * its button is clicked.
 */
using System.Windows;

namespace FennoLin.Views
{
    /// <summary>
    /// Interaction logic for HelpView.xaml
    /// </summary>
    public partial class HelpView : Window
    {
        public HelpView()
        {
            InitializeComponent();
        }

         private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
