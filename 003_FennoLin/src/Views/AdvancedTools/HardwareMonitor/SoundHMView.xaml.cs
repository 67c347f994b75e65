/*
 * Code-behind for a WPF user control built from XAML; its constructor loads the markup and adds
 * nothing else.
 */
using System.Windows;
using System.Windows.Controls;
using FennoLin.ViewModels.AdvancedTools.HardwareMonitor;

namespace FennoLin.Views.AdvancedTools.HardwareMonitor
{
    /// <summary>
    /// Interaction logic for SoundHMView.xaml
    /// </summary>
    public partial class SoundHMView : UserControl
    {
        public SoundHMView()
        {
            InitializeComponent();
        }
    }
}
