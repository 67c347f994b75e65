/*
 * Code-behind for a user control that does nothing but load its XAML-defined layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace FennoLin.Views.AppUpdate
{
    /// <summary>
    /// Interaction logic for AppUpdateMainView.xaml
    /// </summary>
    public partial class AppUpdateMainView : UserControl
    {
        public AppUpdateMainView()
        {
            InitializeComponent();
        }
    }
}
