/*
 * The text shown when the licence server could not serve a request: busy (it answered, but asked
 * to come back later) or unreachable.
 */
using Services.Localization;

namespace Services.Utils
{
    public static class ServerBusy
    {
        public static string Message(bool offline = false)
        {
            return Loc.T(offline ? "Common.Server.Offline" : "Common.Server.Busy");
        }
    }
}
