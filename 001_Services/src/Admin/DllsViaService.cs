/*
 * Missing DLLs the Windows service repairs (reinstalling the runtime they belong to) for an app
 * running without administrator rights: one outcome per DLL, in the order given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Services.MissingDlls;
using Services.Models;

namespace Services.Admin
{
    public static class DllsViaService
    {
        public static List<Tuple<MissingDll, FixResult>> Fix(IEnumerable<MissingDll> dlls)
        {
            var list = dlls.ToList();
            var reply = AdminServiceHost.Ask(AdminServiceHost.FixDlls, list);
            List<AdminServiceHost.Reply> each = null;
            try { if (reply?.Result != null) each = JsonConvert.DeserializeObject<List<AdminServiceHost.Reply>>(reply.Result); }
            catch (JsonException) { }
            var results = new List<Tuple<MissingDll, FixResult>>();
            for (int i = 0; i < list.Count; i++)
            {
                FixResult r;
                if (reply == null) r = FixResult.Not(CleanSkipReason.RightsNeeded);
                else if (each != null && i < each.Count) r = SpywareViaService.Outcome(each[i]);
                else r = FixResult.Not(CleanSkipReason.Refused, reply.Error);
                results.Add(Tuple.Create(list[i], r));
            }
            return results;
        }
    }
}
