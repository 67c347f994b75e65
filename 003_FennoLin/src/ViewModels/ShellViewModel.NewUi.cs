/* The shell's new-UI part: the controller that drives the new design over this shell. */
using FennoLin.ViewModels.NewUi.Live;

namespace FennoLin.ViewModels
{
    public partial class ShellViewModel
    {
        public NewUiController NewUi { get; private set; }

        partial void CreateController()
        {
            NewUi = new NewUiController(this);
        }
    }
}
