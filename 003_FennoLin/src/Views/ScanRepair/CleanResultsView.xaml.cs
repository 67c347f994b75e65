using System.Windows.Controls;

namespace FennoLin.Views.ScanRepair
{
    /// <summary>
    /// Interaction logic for CleanResultsView.xaml
    /// </summary>
    public partial class CleanResultsView : UserControl
    {
        public CleanResultsView()
        {
            InitializeComponent();
        }
    }
}
