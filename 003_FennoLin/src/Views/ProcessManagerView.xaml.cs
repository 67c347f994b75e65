using System.Windows.Controls;

namespace FennoLin.Views
{
    /// <summary>
    /// Interaction logic for ProcessManagerView.xaml
    /// </summary>
    public partial class ProcessManagerView : UserControl
    {
        public ProcessManagerView()
        {
            InitializeComponent();
        }
    }
}
