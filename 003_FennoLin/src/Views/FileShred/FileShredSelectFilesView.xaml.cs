using System.Windows.Controls;

namespace FennoLin.Views.FileShred
{
    /// <summary>
    /// Interaction logic for FileShredSelectFilesView.xaml
    /// </summary>
    public partial class FileShredSelectFilesView : UserControl
    {
        #region Constructors and Destructors

        /// <summary>
        ///     Initializes a new instance of the <see cref="FileShredSelectFilesView" /> class.
        /// </summary>
        public FileShredSelectFilesView()
        {
            InitializeComponent();
        }

        #endregion
    }
}
