/*
 * The account e-mail and PIN of a paid licence, kept for this Windows user so a reinstall can
 * fetch the code again. Stored per licence (its LicenseId), the PIN encrypted with the user's
 * Windows data protection.
 */
using Microsoft.Win32;
using Services.Definitions;
using Services.Settings;
using System;
using System.Security.Cryptography;
using System.Text;

namespace Services.Utils
{
    public static class ProAccountStore
    {
        public class Account
        {
            public string Email { get; set; }
            public string Pin { get; set; }
        }

        /// <summary>The HKCU key the accounts are kept under.</summary>
        public static string AccountsKey { get; set; } = Constants.REGISTRY_MAIN_KEY + @"\Accounts";

        public static void Save(string email, string pin, string activationCode)
        {
            var id = ProDefaults.LicenseId(activationCode);
            if (string.IsNullOrEmpty(id)) return;
            using (var key = Registry.CurrentUser.CreateSubKey(AccountsKey + @"\" + id))
            {
                key.SetValue("Email", email ?? "");
                key.SetValue("Pin", Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(pin ?? ""), null, DataProtectionScope.CurrentUser)));
            }
        }

        /// <summary>The account kept for this code, or null when none is.</summary>
        public static Account Load(string activationCode)
        {
            var id = ProDefaults.LicenseId(activationCode);
            if (string.IsNullOrEmpty(id)) return null;
            using (var key = Registry.CurrentUser.OpenSubKey(AccountsKey + @"\" + id, false))
            {
                if (key == null) return null;
                var account = new Account { Email = key.GetValue("Email") as string };
                var pin = key.GetValue("Pin") as string;
                if (!string.IsNullOrEmpty(pin))
                {
                    try { account.Pin = Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(pin), null, DataProtectionScope.CurrentUser)); }
                    catch (CryptographicException) { }   // kept by another Windows user
                }
                return account;
            }
        }
    }
}
