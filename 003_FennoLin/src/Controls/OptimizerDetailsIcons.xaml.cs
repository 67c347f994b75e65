/*
 * Loads the icon panel's markup through InitializeComponent and adds no properties or behaviour of
 * its own.
 */
using System.Windows.Controls;

namespace FennoLin.Controls
{
    /// <summary>
    /// Interaction logic for OptimizerDetailsIcons.xaml
    /// </summary>
    public partial class OptimizerDetailsIcons : UserControl
    {
        public OptimizerDetailsIcons()
        {
            InitializeComponent();

        }
    }
}
