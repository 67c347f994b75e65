/*
 * Links the app opens on the product's site carry where in the app they were opened from, so the
 * site can tell the places apart; other sites' links are left as they are.
 */
using System;

namespace Services.Utils
{
    public static class AppLink
    {
        /// <summary>Adds "src" (the place) and any extra tag to a link on one of the product's own sites.</summary>
        public static string Build(string url, string place, object extra)
        {
            if (string.IsNullOrEmpty(url) || !IsOwnSite(url)) return url;
            if (!string.IsNullOrEmpty(place) && url.IndexOf("src=", StringComparison.OrdinalIgnoreCase) < 0)
                url = AddParam(url, "src", place);
            if (extra != null) url = AddParam(url, "tag", extra.ToString());
            return url;
        }

        internal static bool IsOwnSite(string url)
        {
            Uri u;
            if (!Uri.TryCreate(url, UriKind.Absolute, out u)) return false;
            foreach (var own in new[] { Definitions.Constants.FENNOLIN_URL, Definitions.Constants.BACKOFFICE_URL })
            {
                Uri o;
                if (Uri.TryCreate(own, UriKind.Absolute, out o) && string.Equals(o.Host, u.Host, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>Appends name=value with ? or &amp;, before any #fragment.</summary>
        public static string AddParam(string url, string name, string value)
        {
            if (url == null) return null;
            string fragment = "";
            int hash = url.IndexOf('#');
            if (hash >= 0) { fragment = url.Substring(hash); url = url.Substring(0, hash); }
            return url + (url.Contains("?") ? "&" : "?") + name + "=" + Uri.EscapeDataString(value ?? "") + fragment;
        }
    }
}
