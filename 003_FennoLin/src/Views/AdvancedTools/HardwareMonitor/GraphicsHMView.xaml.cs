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
    /// Interaction logic for GraphicsHMView.xaml
    /// </summary>
    public partial class GraphicsHMView : UserControl
    {
        public GraphicsHMView()
        {
            // Loads the compiled XAML, so named elements exist only after this call.
            InitializeComponent();
        }
    }
}
