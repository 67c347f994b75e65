/*
 * Code-behind for a WPF user control defined in XAML; the constructor just loads that markup, with
 * no logic of its own.
 */
using System.Windows;
using System.Windows.Controls;
using FennoLin.ViewModels.AdvancedTools.HardwareMonitor;

namespace FennoLin.Views.AdvancedTools.HardwareMonitor
{
    /// <summary>
    /// Interaction logic for ProcessorHMView.xaml
    /// </summary>
    public partial class ProcessorHMView : UserControl
    {
        public ProcessorHMView()
        {
            InitializeComponent();
        }
    }
}
