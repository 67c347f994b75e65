/*
 * Code-behind for a WPF user control declared in XAML; its constructor only loads that markup and
 * adds no further behavior.
 */
using System.Windows;
using System.Windows.Controls;
using FennoLin.ViewModels.AdvancedTools.HardwareMonitor;

namespace FennoLin.Views.AdvancedTools.HardwareMonitor
{
    /// <summary>
    /// Interaction logic for PeripheralsHMView.xaml
    /// </summary>
    public partial class PeripheralsHMView : UserControl
    {
        public PeripheralsHMView()
        {
            InitializeComponent();
        }
    }
}
