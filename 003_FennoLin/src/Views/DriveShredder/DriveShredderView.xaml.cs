/*
 * Code-behind for a user control that has no logic of its own beyond loading its XAML layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace FennoLin.Views.DriveShredder
{
    /// <summary>
    /// Interaction logic for DriveShredderView.xaml
    /// </summary>
    public partial class DriveShredderView : UserControl
    {
        public DriveShredderView()
        {
            InitializeComponent();
        }
    }
}
