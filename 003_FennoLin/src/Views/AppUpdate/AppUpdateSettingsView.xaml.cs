/*
 * Code-behind for a settings user control that does nothing but load its XAML-defined layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace FennoLin.Views.AppUpdate
{
    /// <summary>
    /// Interaction logic for AppUpdateSettingsView.xaml
    /// </summary>
    public partial class AppUpdateSettingsView : UserControl
    {
        public AppUpdateSettingsView()
        {
            InitializeComponent();
        }
    }
}
