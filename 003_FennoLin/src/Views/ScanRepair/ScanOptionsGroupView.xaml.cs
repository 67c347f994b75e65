/*
 * Code-behind for a user control that has no logic of its own beyond loading its XAML layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace FennoLin.Views.ScanRepair
{
    /// <summary>
    /// Interaction logic for ScanOptionsGroupView.xaml
    /// </summary>
    public partial class ScanOptionsGroupView : UserControl
    {
        public ScanOptionsGroupView()
        {
            InitializeComponent();
        }
    }
}
