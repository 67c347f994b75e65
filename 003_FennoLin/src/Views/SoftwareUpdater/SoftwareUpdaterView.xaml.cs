using System.Windows.Controls;

namespace FennoLin.Views.SoftwareUpdater
{
    /// <summary>
    /// Interaction logic for SoftwareUpdaterView.xaml
    /// </summary>
    public partial class SoftwareUpdaterView : UserControl
    {
        public SoftwareUpdaterView()
        {
            InitializeComponent();
        }
    }
}
