using System.Windows.Controls;

namespace FennoLin.Views
{
    /// <summary>
    ///     Interaction logic for ContactView.xaml
    /// </summary>
    public partial class ContactView : UserControl
    {
        #region Constructors and Destructors

        /// <summary>
        ///     Initializes a new instance of the <see cref="ContactView" /> class.
        /// </summary>
        public ContactView()
        {
            this.InitializeComponent();
        }

        #endregion
    }
}
