/* The shell's new-UI part: the controller that drives the new design over this shell. It is built
 * on first use, which is the shell window's creation. */
using FennoLin.ViewModels.NewUi.Live;

namespace FennoLin.ViewModels
{
    public partial class ShellViewModel
    {
        private NewUiController _newUi;

        public NewUiController NewUi => _newUi ?? (_newUi = new NewUiController(this));
    }
}
