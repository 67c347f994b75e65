/*
 * Code-behind for the file shredder view; its only work is building the control from its markup.
 */
using System.Windows.Controls;

namespace FennoLin.Views.FileShred
{
    /// <summary>
    /// Interaction logic for FileShredderView.xaml
    /// </summary>
    public partial class FileShredderView : UserControl
    {
  
        #region Constructors and Destructors

  
        public FileShredderView()
        {
            InitializeComponent();
        }

        #endregion

    }
}
