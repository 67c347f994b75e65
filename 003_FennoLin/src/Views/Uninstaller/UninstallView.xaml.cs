using System.Windows;
using System.Windows.Controls;

namespace FennoLin.Views.Uninstaller
{
    /// <summary>
    /// Interaction logic for UninstallView.xaml
    /// </summary>
    public partial class UninstallView : UserControl
    {
        public UninstallView()
        {
            InitializeComponent();
        }
    }
}
