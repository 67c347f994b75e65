/*
 * The setting that points the server clients at a local stand-in (stubs/ServerStandIns): when the
 * environment variable DRALEREL_SERVER holds a base address such as http://127.0.0.1:8790, a server
 * address the code names keeps what follows its host, as written, and takes that base. Without it the addresses stay as written.
 * The registration and subscription addresses never take it: no setting may make a copy licensed.
 */
using System;

namespace Services.Definitions
{
    internal static class ServerSetting
    {
        public const string Variable = "DRALEREL_SERVER";

        public static string At(string url)
        {
            Uri target, given;
            var setting = Environment.GetEnvironmentVariable(Variable);
            if (string.IsNullOrWhiteSpace(setting) || !Uri.TryCreate(setting.Trim(), UriKind.Absolute, out target)
                || !Uri.TryCreate(url, UriKind.Absolute, out given))
                return url;
            // What follows the host is kept as written, so an address without a path gains no "/".
            int rest = url.IndexOfAny(new[] { '/', '?', '#' }, url.IndexOf("://", StringComparison.Ordinal) + 3);
            return target.AbsoluteUri.TrimEnd('/') + (rest < 0 ? "" : url.Substring(rest));
        }
    }
}
