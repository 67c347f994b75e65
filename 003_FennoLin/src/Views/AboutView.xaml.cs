/*
 * Code-behind for an empty about view; the constructor only loads its XAML.
 */
using System.Windows.Controls;

namespace FennoLin.Views
{
    public partial class AboutView : UserControl
    {
        public AboutView()
        {
            InitializeComponent();
        }
    }
}
