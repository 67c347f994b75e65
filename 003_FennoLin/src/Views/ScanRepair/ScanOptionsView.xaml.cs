/*
 * Code-behind for a user control defined entirely by its XAML markup, without logic of its own.
 */
using System.Windows;
using System.Windows.Controls;

namespace FennoLin.Views.ScanRepair
{
    /// <summary>
    /// Interaction logic for ScanOptionsView.xaml
    /// </summary>
    public partial class ScanOptionsView : UserControl
    {
        public ScanOptionsView()
        {
            InitializeComponent();
        }
    }
}
