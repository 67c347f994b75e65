/*
 * The older update check the free-version popups show: reads updates.ini from the update check
 * server and gives the offered package's version and release date as the file states them.
 */
using System;
using System.IO;
using Services.AppUpdate;

namespace Services
{
    public class HttpRequestUtils
    {
        private string _version;
        private string _date;

        /// <summary>Reads updates.ini; when it cannot be fetched the version and date stay null.</summary>
        public void CheckForUpdates()
        {
            _version = null;
            _date = null;
            string ini;
            try
            {
                ini = UpdateServer.Get(UpdateServer.UpdateCheckFileUrl(), out _);
            }
            catch (Exception)
            {
                return;
            }
            using (var reader = new StringReader(ini))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    var eq = line.IndexOf('=');
                    if (eq <= 0 || line.TrimStart().StartsWith(";")) continue;
                    var name = line.Substring(0, eq).Trim();
                    var value = line.Substring(eq + 1).Trim();
                    if (name.Equals("Version", StringComparison.OrdinalIgnoreCase)) _version = value;
                    else if (name.Equals("Date", StringComparison.OrdinalIgnoreCase)) _date = value;
                }
            }
        }

        public string getUpdatePackageRemoteVersion()
        {
            return _version;
        }

        public string getUpdatePackageRemoteVersionDate()
        {
            return _date;
        }
    }
}
