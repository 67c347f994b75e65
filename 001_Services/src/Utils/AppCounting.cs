/*
 * Tells the shop which install a purchase comes from: a random id made once per install (kept in
 * the product's registry key), added to buy links together with where the link was clicked
 * (medium) and which offer it belongs to (campaign).
 */
using Microsoft.Win32;
using Services.Definitions;
using System;

namespace Services.Utils
{
    public static class AppCounting
    {
        private const string InstallIdValue = "InstallId";
        private static string _installId;

        /// <summary>The HKCU key a new id is kept under (the installer may put one in HKLM's product key).</summary>
        public static string IdKey { get; set; } = Constants.REGISTRY_MAIN_KEY;

        /// <summary>This install's id, made and stored on first use.</summary>
        public static string LinkInstallId()
        {
            if (_installId != null) return _installId;
            try
            {
                using (var machine = Registry.LocalMachine.OpenSubKey(Constants.REGISTRY_MAIN_KEY, false))
                    _installId = machine?.GetValue(InstallIdValue) as string;
                if (string.IsNullOrEmpty(_installId))
                    using (var user = Registry.CurrentUser.CreateSubKey(IdKey))
                    {
                        _installId = user.GetValue(InstallIdValue) as string;
                        if (string.IsNullOrEmpty(_installId))
                        {
                            _installId = Guid.NewGuid().ToString("N");
                            user.SetValue(InstallIdValue, _installId);
                        }
                    }
            }
            catch (Exception)
            {
                _installId = _installId ?? Guid.NewGuid().ToString("N");
            }
            return _installId;
        }

        /// <summary>The buy link tagged with the medium (popup, button...), the campaign and this install.</summary>
        public static string Purchase(string url, string medium, string campaign)
        {
            if (string.IsNullOrEmpty(url)) return url;
            url = AppLink.AddParam(url, "utm_source", "app");
            if (!string.IsNullOrEmpty(medium)) url = AppLink.AddParam(url, "utm_medium", medium);
            if (!string.IsNullOrEmpty(campaign)) url = AppLink.AddParam(url, "utm_campaign", campaign);
            return AppLink.AddParam(url, "install", LinkInstallId());
        }
    }
}
