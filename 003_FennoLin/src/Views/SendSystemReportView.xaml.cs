using System.Windows.Controls;

namespace FennoLin.Views
{
    /// <summary>
    /// Interaction logic for SendSystemReportView.xaml
    /// </summary>
    public partial class SendSystemReportView : UserControl
    {
        #region Constructors and Destructors

        /// <summary>
        ///     Initializes a new instance of the <see cref="SendSystemReportView" /> class.
        /// </summary>
        public SendSystemReportView()
        {
            InitializeComponent();
        }

        #endregion
    }
}
