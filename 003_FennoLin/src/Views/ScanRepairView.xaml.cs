/*
 * Code-behind for the scan-and-repair view that turns clicks on a step control into view-model
 * commands. Clicking the first step starts a scan and clicking the second selects the error tab.
 * Each runs only when the view model's enable flag and the command's CanExecute both allow it, and
 * any other index does nothing.
 */
using System.Windows.Controls;
using FennoLin.ViewModels;

namespace FennoLin.Views
{
    /// <summary>
    /// Interaction logic for ScanRepairView.xaml
    /// </summary>
    public partial class ScanRepairView : UserControl
    {
        #region Constructors and Destructors

        /// <summary>
        ///     Initializes a new instance of the <see cref="ScanRepairView" /> class.
        /// </summary>
        public ScanRepairView()
        {
            InitializeComponent();
        }

        #endregion

        private void StepControl_ItemClick(object sender, int itemIndex)
        {
            if (itemIndex == (int) ControlIndex.Scan)
            {
                var viewModel = DataContext as ScanRepairViewModel;
                if (viewModel.IsStepsTabEnabled && viewModel.StartScanningCommand.CanExecute(null))
                {
                    viewModel.StartScanningCommand.Execute(null);
                }
            }
            if (itemIndex == (int) ControlIndex.Detect)
            {
                var viewModel = DataContext as ScanRepairViewModel;
                if (viewModel.IsDetectTabEnabled && viewModel.SelectMainUIErrorTab.CanExecute(null))
                {
                    viewModel.SelectMainUIErrorTab.Execute(null);
                }
            }
        }

        #region Enums

        /// <summary>
        /// Step positions follow declaration order: Scan is 0, Detect is 1 and Remove is 2,
        /// matching the itemIndex the click handler receives.
        /// </summary>
        private  enum ControlIndex
        {
            Scan,
            Detect,
            Remove,
        }

        #endregion
    }
}
