/*
 * Holds the help menu's bound state: an edition flag, which optional entries appear, a version
 * line and commands assigned by the caller. All members are plain properties with no change
 * notifications, so values must be set before the view binds.
 */
using System.Windows.Input;
using Prism.Mvvm;
using Services.Localization;
using Services.Support;

namespace FennoLin.ViewModels.NewUi.Screens
{
    public class HelpMenuViewModel : BindableBase
    {
        public bool IsPro { get; set; }
        public bool ShowBuyPro => !IsPro;
        public bool ShowTranslationProblem { get; set; }
        public string TranslationProblemText => Loc.T("I18nQa.Menu.Item");
        public string VersionLine { get; set; }
        public string WebsiteText => "product-site.example";

        public ICommand OpenCommand { get; set; }
        public ICommand CloseCommand { get; set; }

        public static HelpMenuViewModel CreateSample(bool pro)
        {
            return new HelpMenuViewModel
            {
                IsPro = pro,
                VersionLine = GetHelpReport.VersionLine(pro, "5.4.0.1", null)
            };
        }
    }
}
