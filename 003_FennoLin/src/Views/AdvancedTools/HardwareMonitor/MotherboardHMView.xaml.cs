/*
 * Code-behind for a user control defined entirely by its XAML markup; the constructor's only job
 * is to load that markup.
 */
using System.Windows;
using System.Windows.Controls;
using FennoLin.ViewModels.AdvancedTools.HardwareMonitor;

namespace FennoLin.Views.AdvancedTools.HardwareMonitor
{
    /// <summary>
    /// Interaction logic for MotherboardHMView.xaml
    /// </summary>
    public partial class MotherboardHMView : UserControl
    {
        public MotherboardHMView()
        {
            // Named elements from the XAML exist only after this call.
            InitializeComponent();
        }
    }
}
