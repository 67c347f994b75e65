/*
 * Code-behind that loads its XAML and forces expandable group boxes closed when each one loads.
 */
using System.Windows;
using System.Windows.Controls;
using FennoLin.Controls;

namespace FennoLin.Views.ScanRepair
{
    /// <summary>
    /// Interaction logic for RepairView.xaml
    /// </summary>
    public partial class RepairView : UserControl
    {
        public RepairView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Loaded can fire again when an element re-enters the visual tree, collapsing it anew;
        /// attach only to ExpandableGroupBox elements.
        /// </summary>
        private void ExpandableGroupBox_Loaded(object sender, RoutedEventArgs e) {
            (sender as ExpandableGroupBox).IsExpanded = false;
        }
    }
}
