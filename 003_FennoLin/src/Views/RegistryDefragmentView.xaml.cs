using System.Windows.Controls;


namespace FennoLin.Views
{
    /// <summary>
    /// Interaction logic for RegistryDefragmentView.xaml
    /// </summary>
    public partial class RegistryDefragmentView : UserControl
    {
        #region Constructors and Destructors

        /// <summary>
        ///     Initializes a new instance of the <see cref="RegistryDefragmentView"/> class.
        /// </summary>
        public RegistryDefragmentView()
        {
            InitializeComponent();
        }

        #endregion
    }
}
