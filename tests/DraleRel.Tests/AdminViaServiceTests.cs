using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Services;
using Services.Admin;
using Services.MissingDlls;
using Services.NetworkSettings;
using Services.Persistence;
using Services.SecurityChecks;
using Xunit;

namespace DraleRel.Tests
{
    // The admin pipe name is static, so these run one after another.
    [Collection("AdminPipe")]
    public class AdminViaServiceTests : IDisposable
    {
        public AdminViaServiceTests() { AdminEndpoint.Name = "DraleRelTests-" + Guid.NewGuid().ToString("N"); }

        public void Dispose() { AdminEndpoint.Name = AdminEndpoint.DefaultName; }

        // Runs call while a stand-in for the service answers its one request; gives the request back.
        static AdminEndpoint.Request Answered(AdminEndpoint.Reply reply, Action call)
        {
            AdminEndpoint.Request seen = null;
            using (var pipe = new NamedPipeServerStream(AdminEndpoint.Name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
            {
                var served = Task.Run(() =>
                {
                    pipe.WaitForConnection();
                    seen = JsonConvert.DeserializeObject<AdminEndpoint.Request>(new StreamReader(pipe, new UTF8Encoding(false)).ReadLine());
                    new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true }.WriteLine(JsonConvert.SerializeObject(reply));
                });
                call();
                Assert.True(served.Wait(5000));
            }
            return seen;
        }

        [Fact]
        public void ServiceFixesWhatTheAppMayNotAndItsAnswersAreRead()
        {
            Services.Models.FixResult net = null, pers = null;
            Answered(new AdminEndpoint.Reply { Ok = true }, () => net = SpywareViaService.Fix(new NetFinding { Name = "Proxy", Area = "proxy", MachineWide = true }));
            Assert.True(net.Done);
            var asked = Answered(new AdminEndpoint.Reply { Ok = false, Error = "in use" }, () => pers = PersistenceViaService.Remove(new PersistenceItem { Name = "Updater", Location = @"HKLM\Software\Microsoft\Windows\CurrentVersion\Run" }));
            Assert.Equal(AdminEndpoint.RemovePersistence, asked.Verb);
            Assert.Equal("Updater", asked.Args["Name"].ToString());
            Assert.False(pers.Done);
            Assert.Equal(CleanSkipReason.Refused, pers.Reason);
            Assert.Equal("in use", pers.Detail);

            List<Tuple<MissingDll, Services.Models.FixResult>> dlls = null;
            var each = new JArray(JObject.FromObject(new AdminEndpoint.Reply { Ok = true }), JObject.FromObject(new AdminEndpoint.Reply { Ok = false, Error = "no runtime" }));
            asked = Answered(new AdminEndpoint.Reply { Ok = true, Result = each }, () => dlls = DllsViaService.Fix(new[] { new MissingDll { Dll = "a.dll" }, new MissingDll { Dll = "b.dll" } }));
            Assert.Equal(2, ((JArray)asked.Args).Count);
            Assert.Equal(new[] { "a.dll", "b.dll" }, dlls.Select(d => d.Item1.Dll).ToArray());
            Assert.True(dlls[0].Item2.Done);
            Assert.Equal("no runtime", dlls[1].Item2.Detail);

            bool restart = false; string note = null; bool? fixedIt = null;
            Answered(new AdminEndpoint.Reply { Ok = true, Result = new JObject { ["NeedsRestart"] = true } }, () => fixedIt = SecurityFixViaService.Fix(new SecurityCheckItem { Id = "smb1" }, ref restart, ref note));
            Assert.True(fixedIt);
            Assert.True(restart);
        }

        [Fact]
        public void WithoutTheServiceNothingIsDoneAndMachineWideTracesNeedAdmin()
        {
            Assert.False(SpywareViaService.ServiceUp());
            Assert.False(SecurityFixViaService.Active());
            Assert.Null(PersistenceViaService.Remove(new PersistenceItem { Name = "x" }));
            Assert.Null(SpywareViaService.Fix(new NetFinding { Name = "DNS" }));
            Assert.All(DllsViaService.Fix(new[] { new MissingDll { Dll = "a.dll" } }), r => Assert.Equal(CleanSkipReason.RightsNeeded, r.Item2.Reason));
            bool restart = false; string note = null;
            Assert.False(SecurityFixViaService.Fix(new SecurityCheckItem { Id = "smb1" }, ref restart, ref note));
            Assert.NotNull(note);

            Assert.True(SpywareViaService.NeedsAdmin(new PersistenceItem { Location = @"HKLM\Software\Run", Category = "run key" }, false));
            Assert.True(SpywareViaService.NeedsAdmin(new PersistenceItem { Location = "Updater", Category = "service" }, false));
            Assert.False(SpywareViaService.NeedsAdmin(new PersistenceItem { Location = @"HKCU\Software\Run", Category = "run key" }, false));
            Assert.True(SpywareViaService.NeedsAdmin(new NetFinding { MachineWide = true }, true));
            Assert.False(SpywareViaService.NeedsAdmin("a cookie", false));
        }

        [Fact]
        public void SecurityFixWithNothingToDoInTheServiceIsNeitherDoneNorFailed()
        {
            bool restart = false; string note = null; bool? result = true;
            Answered(new AdminEndpoint.Reply { Ok = false }, () => result = SecurityFixViaService.Fix(new SecurityCheckItem { Id = "other" }, ref restart, ref note));
            Assert.Null(result);
            Assert.Null(note);
            Answered(new AdminEndpoint.Reply { Ok = false, Error = "access denied" }, () => result = SecurityFixViaService.Fix(new SecurityCheckItem { Id = "known" }, ref restart, ref note));
            Assert.False(result);
            Assert.Equal("access denied", note);
            Assert.False(restart);
        }
    }
}
