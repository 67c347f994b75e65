/*
 * The service side of the admin contract: a local pipe on which the app's *ViaService helpers ask
 * the service (which runs with admin rights) for the actions an accountless user may not do
 * alone. Each request is one JSON line (op, key, action, argument) answered by one JSON line with
 * the result or the error. Pro-feature requests go to the handle each host registered under its
 * key; a licence recheck and a checkout to watch go to the Handler the service wires up; the fixes
 * of a clean (startup entries, network settings, DLLs, security settings) go to the work served
 * under their op. The app side is Call, with Ask, Up and CanDo over it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Services.IPC;

namespace Services.Admin
{
    public class AdminServiceHost : IDisposable
    {
        public const string DefaultPipeName = "DraleRel.Admin";

        /// <summary>The pipe the service listens on; a test may point it elsewhere.</summary>
        public static string PipeName { get; set; } = DefaultPipeName;

        public const string Ping = "ping";
        public const string CanDo = "cando";
        public const string RemovePersistence = "persistence.remove";
        public const string FixNetSetting = "netsettings.fix";
        public const string FixDlls = "dlls.fix";
        public const string FixSecurity = "security.fix";
        public const string Hold = "hold";

        public class Request
        {
            public string Op { get; set; }
            public string Key { get; set; }
            public string Action { get; set; }
            public string Arg { get; set; }
        }

        public class Reply
        {
            /// <summary>The service did the work (or, for a question, answered yes).</summary>
            public bool Ok { get; set; }
            public string Result { get; set; }
            /// <summary>Why it was not done.</summary>
            public string Error { get; set; }
        }

        private static readonly Dictionary<string, Func<string, Reply>> Served =
            new Dictionary<string, Func<string, Reply>>(StringComparer.OrdinalIgnoreCase);

        // The work the service does itself; the clean's other ops are served where their fixers live.
        static AdminServiceHost()
        {
            Serve(FixSecurity, FixSecurityHere);
            Serve(FixNetSetting, FixNetSettingHere);
            Serve(RemovePersistence, RemovePersistenceHere);
            Serve(FixDlls, FixDllsHere);
        }

        /// <summary>Missing DLLs put back by reinstalling their runtime: one reply per DLL, in order.</summary>
        static Reply FixDllsHere(string arg)
        {
            var dlls = JsonConvert.DeserializeObject<List<Services.MissingDlls.MissingDll>>(arg);
            var each = new RuntimeInstaller().Fix(dlls).Select(r => new Reply { Ok = r.Fixed, Error = r.Fixed ? null : r.Message });
            return new Reply { Ok = true, Result = JsonConvert.SerializeObject(each) };
        }

        /// <summary>A machine-wide startup entry removed; a kind the scanner cannot remove is refused with why.</summary>
        static Reply RemovePersistenceHere(string arg)
        {
            var item = JsonConvert.DeserializeObject<Services.Persistence.PersistenceItem>(arg);
            var result = new Services.Persistence.PersistenceScanner().RemoveChecked(item, new Services.Rescue.RescueCenter());
            return result.Done ? new Reply { Ok = true } : new Reply { Error = result.Detail ?? result.Reason.ToString() };
        }

        /// <summary>A machine-wide network setting put back; the service keeps its own undo record.</summary>
        static Reply FixNetSettingHere(string arg)
        {
            var finding = JsonConvert.DeserializeObject<Services.NetworkSettings.NetFinding>(arg);
            var result = new Services.NetworkSettings.NetworkSettingsCheck().FixChecked(finding, new Services.Rescue.RescueCenter());
            return result.Done ? new Reply { Ok = true } : new Reply { Error = result.Detail ?? result.Reason.ToString() };
        }

        /// <summary>The machine part of a security fix; nothing fixable under the item's key gives
        /// neither Ok nor Error.</summary>
        static Reply FixSecurityHere(string arg)
        {
            var item = JsonConvert.DeserializeObject<Services.SecurityChecks.SecurityCheckItem>(arg);
            var report = new SecurityFixService { Scope = SecurityFixService.FixScope.MachineOnly }.Fix(item);
            if (report == null) return new Reply();
            if (!report.Fixed) return new Reply { Error = report.Message };
            return new Reply { Ok = true, Result = JsonConvert.SerializeObject(new { report.NeedsRestart }) };
        }

        /// <summary>Service side: work that answers op (its argument is the request's Arg).</summary>
        public static void Serve(string op, Func<string, Reply> work)
        {
            lock (Served) Served[op] = work;
        }

        static Func<string, Reply> Work(string op)
        {
            lock (Served) return op != null && Served.TryGetValue(op, out var w) ? w : null;
        }

        /// <summary>The callbacks the service wires to its hosts.</summary>
        public class AdminHandler
        {
            public Action<string> RecheckLicense { get; set; }
            public Action<string, string> WatchCheckout { get; set; }
        }

        private readonly string _baseDir;
        private readonly Action<string> _log;
        private Thread _thread;
        private volatile bool _stopping;

        public AdminServiceHost(string baseDir, Action<string> log)
        {
            _baseDir = baseDir;
            _log = log;
        }

        public AdminHandler Handler { get; } = new AdminHandler();

        public void Start()
        {
            if (_thread != null) return;
            _thread = new Thread(Serve) { IsBackground = true, Name = "Admin contract" };
            _thread.Start();
            Say("[Admin] listening (" + _baseDir + ")");
        }

        void Serve()
        {
            PipeServer.Serve(() => _stopping, Create, Answer, e => Say("[Admin] request failed: " + e.Message));
        }

        void Answer(Stream pipe)
        {
            var line = new StreamReader(pipe, new UTF8Encoding(false)).ReadLine();
            var reply = line == null ? null : Handle(JsonConvert.DeserializeObject<Request>(line));
            if (reply != null)
                new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true }.WriteLine(JsonConvert.SerializeObject(reply));
        }

        NamedPipeServerStream Create()
        {
            // The service runs as LocalSystem; every signed-in user's app must reach it.
            return PipeServer.Create(PipeName, () => new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null));
        }

        Reply Handle(Request r)
        {
            try
            {
                switch (r?.Op)
                {
                    case Ping:
                        return new Reply { Ok = true };
                    case CanDo:
                        return new Reply { Ok = Work(r.Action) != null };
                    case Hold:
                        StartupHold.HoldAlerts();
                        return new Reply { Ok = true };
                    case "pro":
                        var h = ProFeaturesViaService.Find(r.Key);
                        if (h == null) return new Reply { Error = "Not running: " + r.Key };
                        return new Reply { Ok = true, Result = h(r.Action, r.Arg) };
                    case "recheck":
                        Handler.RecheckLicense?.Invoke(r.Arg);
                        return new Reply { Ok = true };
                    case "checkout":
                        if (Handler.WatchCheckout == null) return new Reply { Error = "Not watching checkouts" };
                        Handler.WatchCheckout(r.Key, r.Arg);
                        return new Reply { Ok = true };
                    case "leftovers":
                        return new Reply { Ok = true, Result = LeftoversViaService.CleanHere(r.Arg, _log) };
                    case "drivers":
                        var picks = JsonConvert.DeserializeObject<System.Collections.Generic.List<Services.DriversUpdater.OptionalDriver>>(r.Arg);
                        return new Reply { Ok = true, Result = JsonConvert.SerializeObject(new Services.DriversUpdater.OptionalDriverService().Install(picks)) };
                    default:
                        var work = Work(r?.Op);
                        if (work == null) return new Reply { Error = "Unknown request " + r?.Op };
                        return work(r.Arg) ?? new Reply();
                }
            }
            catch (Exception e)
            {
                Say("[Admin] " + r?.Op + " " + r?.Key + " " + r?.Action + ": " + e.Message);
                return new Reply { Error = e.Message };
            }
        }

        /// <summary>The app side: sends one request and returns the service's reply, or null when
        /// the service cannot be reached.</summary>
        public static Reply Call(Request request, int connectMs = 2000)
        {
            try
            {
                using (var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut))
                {
                    pipe.Connect(connectMs);
                    var writer = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true };
                    writer.WriteLine(JsonConvert.SerializeObject(request));
                    var line = new StreamReader(pipe, new UTF8Encoding(false)).ReadLine();
                    return line == null ? null : JsonConvert.DeserializeObject<Reply>(line);
                }
            }
            catch (Exception) { return null; }
        }

        /// <summary>Sends op with the item as its JSON argument.</summary>
        public static Reply Ask(string op, object item, int connectMs = 2000)
        {
            return Call(new Request { Op = op, Arg = item == null ? null : JsonConvert.SerializeObject(item) }, connectMs);
        }

        /// <summary>The service is running and answers.</summary>
        public static bool Up()
        {
            return Call(new Request { Op = Ping })?.Ok == true;
        }

        /// <summary>The service says it can do op for this item.</summary>
        public static bool CanDoFor(string op, object item)
        {
            return Call(new Request { Op = CanDo, Action = op, Arg = item == null ? null : JsonConvert.SerializeObject(item) })?.Ok == true;
        }

        void Say(string s) { try { _log?.Invoke(s); } catch (Exception) { } }

        public void Dispose()
        {
            if (_thread == null || _stopping) return;
            _stopping = true;
            // WaitForConnection does not return on its own: a short connection wakes it.
            try { using (var wake = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut)) wake.Connect(500); }
            catch (Exception) { }
            _thread.Join(2000);
        }
    }
}
