/* A report the product sends to its servers at most once a week: whether one is due (the time of
   the last accepted one is kept under the product's registry key) and posting it as JSON. */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using Microsoft.Win32;
using Newtonsoft.Json;
using Services.Definitions;

namespace Services.Utils
{
    public static class WeeklyReport
    {
        static readonly TimeSpan Interval = TimeSpan.FromDays(7);

        public static bool Due(string lastSentValue)
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(Constants.REGISTRY_MAIN_KEY))
                {
                    DateTime last;
                    var stored = key?.GetValue(lastSentValue) as string;
                    return !DateTime.TryParse(stored, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out last)
                        || DateTime.UtcNow - last >= Interval;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>Posts the body; the time is stored (when a value name is given) only when the server took it. Gives the server's answer; throws when it was not sent.</summary>
        public static string Post(string url, object body, string lastSentValue)
        {
            string answer;
            var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body));
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = "application/json";
            request.Timeout = 30000;
            using (var stream = request.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
            using (var response = (HttpWebResponse)request.GetResponse())
            {
                if ((int)response.StatusCode >= 300) throw new WebException("The server answered " + (int)response.StatusCode);
                using (var reader = new StreamReader(response.GetResponseStream())) answer = reader.ReadToEnd();
            }
            if (lastSentValue == null) return answer;
            using (var key = Registry.CurrentUser.CreateSubKey(Constants.REGISTRY_MAIN_KEY))
                key.SetValue(lastSentValue, DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
            return answer;
        }
    }
}
