/*
 * Code-behind for a user control that has no logic of its own beyond loading its XAML layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace FennoLin.Views.AppUpdate
{
    /// <summary>
    /// Interaction logic for CheckForUpdatesView.xaml
    /// </summary>
    public partial class CheckForUpdatesView : UserControl
    {
        public CheckForUpdatesView()
        {
            InitializeComponent();
        }
    }
}
