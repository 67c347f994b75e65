using System.Windows.Controls;

namespace FennoLin.Views
{
    /// <summary>
    /// Interaction logic for WindowsServicesView.xaml
    /// </summary>
    public partial class WindowsServicesView : UserControl
    {
        public WindowsServicesView()
        {
            InitializeComponent();
        }
    }
}
