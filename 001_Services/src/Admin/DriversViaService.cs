/*
 * Installs the picked optional drivers through the service, which has the rights Windows Update
 * needs; the report comes back from the service. Without the service the install is not done.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Services.DriversUpdater;

namespace Services.Admin
{
    public static class DriversViaService
    {
        public static OptionalDriverInstallReport Install(List<OptionalDriver> picks)
        {
            var reply = AdminServiceHost.Call(new AdminServiceHost.Request { Op = "drivers", Arg = JsonConvert.SerializeObject(picks) });
            if (reply == null) throw new InvalidOperationException("The DraleRel service is not running");
            if (!reply.Ok) throw new InvalidOperationException(reply.Error);
            return JsonConvert.DeserializeObject<OptionalDriverInstallReport>(reply.Result);
        }
    }
}
