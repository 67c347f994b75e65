/*
 * Text logo user control with no logic, whose constructor only loads its XAML layout.
 */
using System.Windows.Controls;

namespace FennoLin.Controls
{
    /// <summary>
    /// Interaction logic for ZenteRoTextLogo.xaml
    /// </summary>
    public partial class ZenteRoTextLogo : UserControl
    {
        public ZenteRoTextLogo()
        {
            InitializeComponent();
        }
    }
}
