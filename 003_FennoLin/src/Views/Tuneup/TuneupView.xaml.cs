using System.Windows;
using System.Windows.Controls;

namespace FennoLin.Views.Tuneup
{
    /// <summary>
    /// Interaction logic for TuneupView.xaml
    /// </summary>
    public partial class TuneupView : UserControl
    {
        public TuneupView()
        {
            InitializeComponent();
        }
    }
}
