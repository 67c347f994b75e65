/*
 * Stand-in for the SharpRaven package (SharpRaven.Dsn), written from the crash reporter's DSN
 * strings ("https://KEY@host/PROJECT"): splits a DSN into its public key, optional secret key and
 * project id, and gives the address events are posted to (/api/PROJECT/store/ on that host).
 */
using System;

namespace SharpRaven
{
    public class Dsn
    {
        public Dsn(string dsn)
        {
            if (string.IsNullOrWhiteSpace(dsn))
                throw new ArgumentNullException(nameof(dsn));

            var uri = new Uri(dsn);
            var userInfo = uri.UserInfo.Split(':');
            PublicKey = Uri.UnescapeDataString(userInfo[0]);
            PrivateKey = userInfo.Length > 1 ? Uri.UnescapeDataString(userInfo[1]) : null;

            string path = uri.AbsolutePath.TrimEnd('/');
            int lastSlash = path.LastIndexOf('/');
            ProjectID = path.Substring(lastSlash + 1);
            if (string.IsNullOrEmpty(PublicKey) || string.IsNullOrEmpty(ProjectID))
                throw new ArgumentException("A DSN needs a public key and a project id.", nameof(dsn));

            string prefix = path.Substring(0, lastSlash);
            var builder = new UriBuilder(uri.Scheme, uri.Host, uri.Port, prefix + "/api/" + ProjectID + "/store/");
            SentryUri = builder.Uri;
        }

        public string PublicKey { get; private set; }

        public string PrivateKey { get; private set; }

        public string ProjectID { get; private set; }

        public Uri SentryUri { get; private set; }
    }
}
