/*
 * Results view whose code-behind scrolls its scroll viewer by the raw wheel delta and opens each
 * expandable group box as it loads.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using FennoLin.Controls;

namespace FennoLin.Views.ScanRepair
{
    /// <summary>
    /// Interaction logic for ScanResultsView.xaml
    /// </summary>
    public partial class ScanResultsView : UserControl
    {
        public ScanResultsView()
        {
            InitializeComponent();
        }

        private void ScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            var scrollViewer = (ScrollViewer)sender;
            // Delta is positive when the wheel turns up, so subtracting it scrolls up; one
            // standard notch of 120 moves the offset by 120. Marking the event handled keeps
            // nested controls from scrolling it too.
            scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - e.Delta);
            e.Handled = true;
        }

        /// <summary>
        /// Each group box is forced open as it loads, whatever its initial state in the markup.
        /// </summary>
        private void ExpandableGroupBox_Loaded(object sender, RoutedEventArgs e)
        {
            (sender as ExpandableGroupBox).IsExpanded = true;
        }
    }
}
