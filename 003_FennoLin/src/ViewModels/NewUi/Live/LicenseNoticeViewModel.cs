/*
 * View model for the seats-full license notice. Its three texts are read from localized strings on
 * every get, and its two commands are set by whoever shows the notice. CreateSample fills them
 * with commands that do nothing.
 */
using Prism.Mvvm;
using System.Windows.Input;
using Services.Localization;

namespace FennoLin.ViewModels.NewUi.Live
{
    public class LicenseNoticeViewModel : BindableBase
    {
        public string Title { get { return Loc.T("Options.SeatsFull.Title"); } }
        public string Text { get { return Loc.T("Options.SeatsFull.Text"); } }
        public string ButtonText { get { return Loc.T("Options.SeatsFull.Button"); } }
        public ICommand ManageCommand { get; set; }
        public ICommand CloseCommand { get; set; }

        public static LicenseNoticeViewModel CreateSample()
        {
            return new LicenseNoticeViewModel
            {
                ManageCommand = new Prism.Commands.DelegateCommand(() => { }),
                CloseCommand = new Prism.Commands.DelegateCommand(() => { })
            };
        }
    }
}
