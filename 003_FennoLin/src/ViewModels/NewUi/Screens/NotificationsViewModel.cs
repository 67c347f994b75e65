/*
 * Builds the list of sites allowed to send browser alerts, either as fixed sample rows or from the
 * NotificationSpam service. The spam count and the remove-all label are computed from that list
 * each time they are read. Message and the commands are set from outside; nothing here assigns
 * them.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Prism.Mvvm;
using Services.Localization;
using Services.SecurityExtras;

namespace FennoLin.ViewModels.NewUi.Screens
{
    public class NotificationsViewModel : BindableBase
    {
        public List<NotifRow> Sites { get; set; } = new List<NotifRow>();
        /// <summary>
        /// Recounted on every read, so it follows whatever Sites holds at that moment; with the
        /// sample rows it is 2.
        /// </summary>
        public int SpamCount { get { return Sites.Count(s => s.IsSpam); } }
        public string RemoveAllText { get { return Loc.F("Secure.Notifications.RemoveAll", new object[] { Loc.N(SpamCount) }); } }
        public string Message { get; set; }
        public ICommand BackCommand { get; set; }
        public ICommand RemoveCommand { get; set; }
        public ICommand RemoveAllCommand { get; set; }

        public static NotificationsViewModel CreateSample(bool pro)
        {
            var m = new NotificationsViewModel();
            m.Sites.Add(new NotifRow { Domain = "news-alerts-now.click", Detail = "Sends \"Your PC is infected\" alerts",
                Browser = "Chrome", Rating = "Spam" });
            m.Sites.Add(new NotifRow { Domain = "captcha-verify-robot.top", Detail = "\"Click Allow to prove you're not a robot\" site",
                Browser = "Chrome", Rating = "Spam" });
            m.Sites.Add(new NotifRow { Domain = "mail.google.com", Detail = "Gmail", Browser = "Chrome", Rating = "Looks fine" });
            m.Sites.Add(new NotifRow { Domain = "weather-today.net", Detail = "", Browser = "Firefox", Rating = "Unknown" });
            return m;
        }

        // Real: the browsers' sites that were allowed alerts on.
        public static NotificationsViewModel Load(NotificationSpam svc)
        {
            var m = new NotificationsViewModel();
            // Known ones first, then the unrated.
            foreach (var s in svc.Read(null, null, true).OrderBy(x => x.Rating == "Spam" ? 0 : x.Rating == "Unknown" ? 2 : 1).ThenBy(x => x.Domain))
                m.Sites.Add(new NotifRow { Site = s, Domain = s.Domain, Browser = s.Browser, Rating = s.Rating, Kind = svc.KindWords(s.Kind), Detail = s.Rating == "Spam" ? Loc.T("Secure.Notifications.KnownSpam") : "" });
            return m;
        }
    }
}
