using System.Windows.Controls;

namespace FennoLin.Views
{
    /// <summary>
    /// Interaction logic for HostsFileManagerView.xaml
    /// </summary>
    public partial class HostsFileManagerView : UserControl
    {
        public HostsFileManagerView()
        {
            InitializeComponent();
        }
    }
}
