/*
 * The pro features' side of the admin contract. In the service each host registers its handle
 * under a key ("netmon", "game", "secrets"); in the app Ask sends (key, action, argument) to the
 * service and returns its answer, or null with the reason when the service refused or is not there.
 */
using System;
using System.Collections.Generic;

namespace Services.Admin
{
    public static class ProFeaturesViaService
    {
        private static readonly Dictionary<string, Func<string, string, string>> Handles =
            new Dictionary<string, Func<string, string, string>>(StringComparer.OrdinalIgnoreCase);

        public static void Register(string key, object handle)
        {
            lock (Handles) Handles[key] = (Func<string, string, string>)handle;
        }

        internal static Func<string, string, string> Find(string key)
        {
            lock (Handles) return key != null && Handles.TryGetValue(key, out var h) ? h : null;
        }

        public static string Ask(string key, string action, string arg, out string error)
        {
            var reply = AdminServiceHost.Call(new AdminServiceHost.Request { Op = "pro", Key = key, Action = action, Arg = arg });
            if (reply == null) { error = "The DraleRel service is not running"; return null; }
            error = reply.Error;
            return reply.Ok ? reply.Result ?? "" : null;
        }
    }
}
