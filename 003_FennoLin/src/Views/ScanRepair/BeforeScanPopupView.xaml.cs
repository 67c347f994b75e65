/*
 * Code-behind for a popup window that has no logic of its own beyond loading its XAML layout.
 */
using System.Windows;
using System.Windows.Controls;
using FennoLin.Utils;

namespace FennoLin.Views.ScanRepair
{
    /// <summary>
    /// Interaction logic for BeforeScanPopupView.xaml
    /// </summary>
    public partial class BeforeScanPopupView : Window
    {
        public BeforeScanPopupView()
        {
            InitializeComponent();
        }
    }
}
