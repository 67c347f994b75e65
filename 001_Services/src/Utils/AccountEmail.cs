/*
 * The e-mail address of this PC's Pro account, remembered when the user or the server shows it,
 * so the activation screens can offer it again.
 */
using Microsoft.Win32;
using Services.Definitions;

namespace Services.Utils
{
    public static class AccountEmail
    {
        private const string Value = "AccountEmail";

        public static void Remember(string email)
        {
            if (!ActivationLookup.EmailOk(email)) return;
            using (var key = Registry.CurrentUser.CreateSubKey(Constants.REGISTRY_MAIN_KEY))
                key.SetValue(Value, email.Trim());
        }

        public static string Last()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(Constants.REGISTRY_MAIN_KEY, false))
                return key?.GetValue(Value) as string;
        }
    }
}
