using System.Windows.Controls;

namespace FennoLin.Views.FileShred
{
    /// <summary>
    /// Interaction logic for FileShredProgressView.xaml
    /// </summary>
    public partial class FileShredProgressView : UserControl
    {
        #region Constructors and Destructors

        /// <summary>
        ///     Initializes a new instance of the <see cref="FileShredProgressView" /> class.
        /// </summary>
        public FileShredProgressView()
        {
            InitializeComponent();
        }

        #endregion
    }
}
