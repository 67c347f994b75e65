/*
 * Code-behind for a report view that keeps grid selection-change events from travelling further up
 * the tree.
 */
using System.Windows.Controls;

namespace FennoLin.Views
{
    /// <summary>
    /// Interaction logic for AdvancedSystemReportView.xaml
    /// </summary>
    public partial class AdvancedSystemReportView : UserControl
    {
        public AdvancedSystemReportView()
        {
            InitializeComponent();
        }


        private void DataGrid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Marking the routed event handled means ancestor SelectionChanged handlers do not
            // also receive it.
            e.Handled = true;
        }
    }
}
