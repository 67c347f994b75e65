/*
 * Help icon user control whose whole appearance comes from its XAML, loaded by the constructor.
 */
using System.Windows.Controls;

namespace FennoLin.Controls
{
    /// <summary>
    /// Interaction logic for QuestionIcon.xaml
    /// </summary>
    public partial class QuestionIcon : UserControl
    {
        public QuestionIcon()
        {
            InitializeComponent();
        }
    }
}
