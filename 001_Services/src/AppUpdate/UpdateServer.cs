/*
 * The one place the update and definitions clients build their addresses: the API base and the
 * older updates.ini base from Constants (settable, so a stand-in can be pointed at) and the paths
 * below them. Get fetches
 * an answer and the signature header that comes with it.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using Services.Definitions;

namespace Services.AppUpdate
{
    public static class UpdateServer
    {
        public const string SignatureHeader = "X-Signature";

        public static string ApiBase { get; set; } = Constants.FENNOLIN_API;

        /// <summary>Where the older update check keeps updates.ini.</summary>
        public static string UpdateCheckBase { get; set; } = ServerSetting.At(Constants.UPDATE_CHECK_URL_BASE);

        public static int TimeoutMs { get; set; } = 15000;

        public static string UpdateCheckFileUrl()
        {
            return UpdateCheckBase.TrimEnd('/') + "/" + Constants.UPDATE_CHECK_FILE;
        }

        public static string LatestVersionUrl()
        {
            var url = Combine(Constants.FENNOLIN_API_CURRENT_VERSION);
            var edition = UpdateSecurity.Edition;
            return edition == null ? url : url + "?edition=" + edition;
        }

        public static string AdditionsUrl(int sinceVersion)
        {
            return Combine(Constants.FENNOLIN_API_ADDITIONS) + "?since=" + sinceVersion;
        }

        public static string RemovalsUrl(int sinceVersion)
        {
            return Combine(Constants.FENNOLIN_API_REMOVALS) + "?since=" + sinceVersion;
        }

        static string Combine(string path)
        {
            return ApiBase.TrimEnd('/') + "/" + path.TrimStart('/');
        }

        internal static string Get(string url, out string signature)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Timeout = TimeoutMs;
            request.ReadWriteTimeout = TimeoutMs;
            request.UserAgent = Constants.FennoLinAppName + "/" + Constants.AppVersion;
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                signature = response.Headers[SignatureHeader];
                return reader.ReadToEnd();
            }
        }

        internal static void Download(string url, string file)
        {
            using (var client = new WebClient())
            {
                client.Headers[HttpRequestHeader.UserAgent] = Constants.FennoLinAppName + "/" + Constants.AppVersion;
                client.DownloadFile(new Uri(url), file);
            }
        }
    }
}
