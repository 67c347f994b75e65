using System.Windows.Controls;

namespace FennoLin.Views
{
    /// <summary>
    /// Interaction logic for AdditionalToolsView.xaml
    /// </summary>
    public partial class AdditionalToolsView : UserControl
    {
        public AdditionalToolsView()
        {
            InitializeComponent();
        }
    }
}
