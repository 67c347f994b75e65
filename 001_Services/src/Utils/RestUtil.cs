/*
 * Downloads the whole spyware definitions database from the update server in one file, in the
 * background, and puts it in place of the local one once it is complete and is a database.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Text;
using Services.AppUpdate;
using Services.Definitions;

namespace Services.Utils
{
    public static class RestUtil
    {
        public const string DatabasePath = "updates/v2/database";

        public static string DatabaseUrl => UpdateServer.ApiBase.TrimEnd('/') + "/" + DatabasePath;

        /// <summary>
        /// Starts the download; progress gets the percentage and a line to show, done runs once the
        /// new database is in place, fail gets the reason when it is not.
        /// </summary>
        public static void DownloadSpywareDatabase(Action<double, string> progress, Action done, Action<string> fail)
        {
            var target = DeltaDefinitionUpdater.DatabaseFile;
            var part = target + ".download";
            WebClient client;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                client = new WebClient();
                client.Headers[HttpRequestHeader.UserAgent] = Constants.FennoLinAppName + "/" + Constants.AppVersion;
            }
            catch (Exception e)
            {
                fail?.Invoke(e.Message);
                return;
            }
            client.DownloadProgressChanged += (s, e) => progress?.Invoke(e.ProgressPercentage, "Downloading the spyware database...");
            client.DownloadFileCompleted += (s, e) =>
            {
                client.Dispose();
                string why = e.Cancelled ? "cancelled" : e.Error?.Message;
                if (why == null)
                    why = Install(part, target);
                if (why != null)
                {
                    try { File.Delete(part); } catch (Exception) { }
                    fail?.Invoke(why);
                    return;
                }
                progress?.Invoke(100, "Spyware database updated.");
                done?.Invoke();
            };
            try
            {
                client.DownloadFileAsync(new Uri(DatabaseUrl), part);
            }
            catch (Exception e)
            {
                client.Dispose();
                fail?.Invoke(e.Message);
            }
        }

        /// <summary>Moves the downloaded file over the database; the reason when it is not a database.</summary>
        private static string Install(string part, string target)
        {
            try
            {
                var header = new byte[16];
                using (var f = File.OpenRead(part))
                    if (f.Read(header, 0, header.Length) < header.Length || Encoding.ASCII.GetString(header, 0, 15) != "SQLite format 3")
                        return "the download is not a definitions database";
                if (File.Exists(target))
                    File.Replace(part, target, null);
                else
                    File.Move(part, target);
                return null;
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }
    }
}
