/*
 * Stand-in for the SharpRaven package (SharpRaven.Utilities.PacketBuilder), written from what the
 * server asks of a client: the X-Sentry-Auth header with the protocol version, client name, time
 * and the DSN's keys.
 */
using System;

namespace SharpRaven.Utilities
{
    public static class PacketBuilder
    {
        public static string UserAgent
        {
            get { return "SharpRaven/" + typeof(PacketBuilder).Assembly.GetName().Version; }
        }

        public static string CreateAuthenticationHeader(Dsn dsn)
        {
            long timestamp = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
            string header = "Sentry sentry_version=7"
                + ", sentry_client=" + UserAgent
                + ", sentry_timestamp=" + timestamp
                + ", sentry_key=" + dsn.PublicKey;
            if (!string.IsNullOrEmpty(dsn.PrivateKey))
                header += ", sentry_secret=" + dsn.PrivateKey;
            return header;
        }
    }
}
