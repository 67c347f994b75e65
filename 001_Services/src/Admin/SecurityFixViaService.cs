/*
 * The machine part of security fixes, done by the Windows service for an app running without
 * administrator rights. Its answer has three states: done, not done (with why), or nothing the
 * service can fix under that key.
 */
using Services.SecurityChecks;

namespace Services.Admin
{
    public static class SecurityFixViaService
    {
        public static bool Active()
        {
            return AdminServiceHost.Up();
        }

        /// <summary>
        /// True when fixed (needRestart is set when the fix asks for one), false when refused or not
        /// answered (note says why), null when the service has no fix for the item.
        /// </summary>
        public static bool? Fix(SecurityCheckItem item, ref bool needRestart, ref string note)
        {
            var reply = AdminServiceHost.Ask(AdminServiceHost.FixSecurity, item);
            if (reply == null) { note = "The protection service did not answer."; return false; }
            if (reply.Ok)
            {
                if (reply.Result != null && Newtonsoft.Json.Linq.JObject.Parse(reply.Result)["NeedsRestart"]?.ToObject<bool>() == true) needRestart = true;
                return true;
            }
            if (reply.Error == null) return null;
            note = reply.Error;
            return false;
        }
    }
}
