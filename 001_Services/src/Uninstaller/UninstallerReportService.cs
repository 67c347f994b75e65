/*
 * Sends the installed programs (name, version, publisher) to the product's system-report endpoint,
 * at most once a week; the time of the last report is kept under the product's registry key.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Win32;
using Newtonsoft.Json;
using Services.Definitions;
using Services.Interfaces;
using Services.Interfaces.Uninstaller;

namespace Services.Uninstaller
{
    public class UninstallerReportService : IUninstallerReportService
    {
        const string LastSentValue = "UninstallerReportSent";
        static readonly TimeSpan Interval = TimeSpan.FromDays(7);

        private readonly IUninstallerService _uninstallerService;
        private readonly ILog _logger;

        public UninstallerReportService(IUninstallerService uninstallerService, ILog logger)
        {
            _uninstallerService = uninstallerService;
            _logger = logger;
        }

        public bool ShoudSendUninstallerReport()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(Constants.REGISTRY_MAIN_KEY))
                {
                    DateTime last;
                    var stored = key?.GetValue(LastSentValue) as string;
                    return !DateTime.TryParse(stored, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out last)
                        || DateTime.UtcNow - last >= Interval;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>Posts in the background; the time is stored only when the server took the report.</summary>
        public void SendUninstallerReport()
        {
            Task.Run(() =>
            {
                try
                {
                    var apps = _uninstallerService.GetInstalledApps().Select(a => new { a.Name, a.Version, a.Publisher }).ToList();
                    var body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { Type = "uninstaller", Apps = apps }));
                    var request = (HttpWebRequest)WebRequest.Create(Constants.FENNOLIN_API + Constants.FENNOLIN_API_SYS_REPORT);
                    request.Method = "POST";
                    request.ContentType = "application/json";
                    request.Timeout = 30000;
                    using (var stream = request.GetRequestStream()) stream.Write(body, 0, body.Length);
                    using (var response = (HttpWebResponse)request.GetResponse())
                    {
                        if ((int)response.StatusCode >= 300) return;
                    }
                    using (var key = Registry.CurrentUser.CreateSubKey(Constants.REGISTRY_MAIN_KEY))
                        key.SetValue(LastSentValue, DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
                }
                catch (Exception e)
                {
                    _logger?.Error("[Uninstaller report] not sent: " + e.Message);
                }
            });
        }
    }
}
