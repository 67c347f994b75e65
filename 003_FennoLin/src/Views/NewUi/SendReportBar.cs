/*
 * Code-behind whose constructor only loads the control's XAML-defined content.
 */
using System.Windows.Controls;

namespace FennoLin.Views.NewUi
{
    public partial class SendReportBar : UserControl
    {
        public SendReportBar()
        {
            InitializeComponent();
        }
    }
}
