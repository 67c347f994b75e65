/*
 * Code-behind for a user control whose content and bindings all come from its XAML markup, with no
 * logic of its own.
 */
using System.Windows;
using System.Windows.Controls;
using FennoLin.ViewModels.AdvancedTools.HardwareMonitor;

namespace FennoLin.Views.AdvancedTools.HardwareMonitor
{
    /// <summary>
    /// Interaction logic for OverviewHMView.xaml
    /// </summary>
    public partial class OverviewHMView : UserControl
    {
        public OverviewHMView()
        {
            // Named elements from the XAML exist only after this call.
            InitializeComponent();
        }
    }
}
