/*
 * Gives the Safe mode banner its text and button captions from SafeModeRules, plus two commands
 * that the banner's owner fills in; CreateSample makes a copy with do-nothing commands for
 * previewing.
 */
using System.Windows.Input;
using Prism.Commands;
using Prism.Mvvm;
using Services.Startup;

namespace FennoLin.ViewModels.NewUi.Live {
  // The lines under the Safe mode card: what Safe mode means and the ways out of it.
  public class SafeModeBannerViewModel : BindableBase {
    public string Text => SafeModeRules.BannerText;
    public string SendReportText => SafeModeRules.SendReportButton;
    public string RestartText => SafeModeRules.RestartButton;

    // Set by the owner of the banner.
    public ICommand SendReportCommand { get; set; }
    public ICommand RestartCommand { get; set; }

    public static SafeModeBannerViewModel CreateSample() => new SafeModeBannerViewModel {
      SendReportCommand = new DelegateCommand(() => { }),
      RestartCommand = new DelegateCommand(() => { })
    };
  }
}
