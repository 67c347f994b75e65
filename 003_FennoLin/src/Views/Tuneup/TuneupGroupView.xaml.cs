using System.Windows;
using System.Windows.Controls;

namespace FennoLin.Views.Tuneup
{
    /// <summary>
    /// Interaction logic for TuneupGroupView.xaml
    /// </summary>
    public partial class TuneupGroupView : UserControl
    {
        public TuneupGroupView()
        {
            InitializeComponent();
        }
    }
}
