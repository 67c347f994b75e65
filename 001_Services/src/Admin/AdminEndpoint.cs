/*
 * The admin contract between the app (unelevated) and the Windows service: one JSON line per
 * request on a local pipe, naming what to do and its argument, answered by one JSON line saying
 * whether it was done and with what result.
 */
using Newtonsoft.Json.Linq;

namespace Services.Admin
{
    public static class AdminEndpoint
    {
        public const string DefaultName = "DraleRel.Admin";

        /// <summary>The pipe the service listens on; a test may point it elsewhere.</summary>
        public static string Name { get; set; } = DefaultName;

        public const string Ping = "ping";
        public const string RemovePersistence = "persistence.remove";
        public const string FixNetSetting = "netsettings.fix";
        public const string FixDlls = "dlls.fix";
        public const string FixSecurity = "security.fix";
        public const string CanDo = "cando";

        public class Request
        {
            public string Verb { get; set; }
            public JToken Args { get; set; }
        }

        public class Reply
        {
            /// <summary>The service did the work (or, for a question, answered yes).</summary>
            public bool Ok { get; set; }
            public JToken Result { get; set; }
            /// <summary>Why it was not done.</summary>
            public string Error { get; set; }
        }
    }
}
