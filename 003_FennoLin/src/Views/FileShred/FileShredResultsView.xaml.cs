using System.Windows.Controls;

namespace FennoLin.Views.FileShred
{
    /// <summary>
    /// Interaction logic for FileShredResultsView.xaml
    /// </summary>
    public partial class FileShredResultsView : UserControl
    {
        #region Constructors and Destructors

        /// <summary>
        ///     Initializes a new instance of the <see cref="FileShredResultsView" /> class.
        /// </summary>
        public FileShredResultsView()
        {
            InitializeComponent();
        }

        #endregion
    }
}
