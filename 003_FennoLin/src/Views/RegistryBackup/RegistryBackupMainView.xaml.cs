/*
 * Code-behind for a user control that has no logic of its own beyond loading its XAML layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace FennoLin.Views.RegistryBackup
{
    /// <summary>
    /// Interaction logic for RegistryBackupMainView.xaml
    /// </summary>
    public partial class RegistryBackupMainView : UserControl
    {
        public RegistryBackupMainView()
        {
            InitializeComponent();
        }
    }
}
