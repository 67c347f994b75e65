using System;
using System.IO;
using System.Linq;
using System.Text;
using DraleRel.SetupReport;
using Xunit;

namespace DraleRel.Tests
{
    public class SetupReportTests
    {
        static int RunMain(params string[] args)
        {
            return (int)typeof(ReportCore).Assembly.EntryPoint.Invoke(null, new object[] { args });
        }

        [Fact]
        public void SaveModeWritesScrubbedReportAndReturnsOne()
        {
            var dir = TestData.NewFolder();
            var outDir = Path.Combine(dir, "out");
            string user = Environment.UserName, machine = Environment.MachineName;
            File.WriteAllText(Path.Combine(dir, "facts.txt"), "installer=DraleRelSetup.exe\nversion=5.1\nstep=Copy files\nerror=Access denied for " + user + "\n");
            File.WriteAllText(Path.Combine(dir, "setup.log"), "old run\n==== run 2\nCopy to C:\\Users\\" + user + "\\AppData on " + machine + "\nmail me at someone@example.com\n");

            Assert.Equal(1, RunMain("--save", Path.Combine(dir, "facts.txt"), Path.Combine(dir, "setup.log"), outDir));

            var file = Directory.GetFiles(outDir, "install-report-*.json").Single();
            var text = File.ReadAllText(file);
            Assert.Contains("\"step\":\"Copy files\"", text);
            Assert.Contains("==== run 2", text);
            Assert.DoesNotContain("old run", text);
            Assert.DoesNotContain("someone@example.com", text);
            Assert.DoesNotContain("\\" + user + "\\", text);
            Assert.DoesNotContain(" " + machine + "\n", text);
        }

        [Fact]
        public void TooFewArgumentsWritesNothing()
        {
            var dir = TestData.NewFolder();
            Assert.Equal(1, RunMain("--save", Path.Combine(dir, "facts.txt"), dir));
            Assert.Empty(Directory.GetFiles(dir, "*", SearchOption.AllDirectories));
        }

        [Fact]
        public void ScrubMasksProfileBeforeUsersFolderThenMailMachineAndUser()
        {
            var s = ReportCore.Scrub(@"C:\Users\ann\x C:\Users\bob\y C:\Users\Public\z ann@x.org PC1 PC12 ann", "ann", "PC1", @"C:\Users\ann");
            Assert.Equal(@"%USERPROFILE%\x C:\Users\<user>\y C:\Users\Public\z <email> <pc> PC12 <user>", s);
            Assert.Equal("", ReportCore.Scrub(null, "ann", "PC1", ""));
        }

        [Fact]
        public void ParseFactsTrimsLowersKeysAndKeepsLastValue()
        {
            var f = ReportCore.ParseFacts("Step = Copy files\r\n=skipped\nnoequals\nstep=Again\nKind=full");
            Assert.Equal(2, f.Count);
            Assert.Equal("Again", f["STEP"]);
            Assert.Equal("full", f["kind"]);
        }

        [Fact]
        public void LastRunStartsAtLastMarkerAndCapsLines()
        {
            Assert.Equal("---- update 2\nb\n", ReportCore.LastRun("a\n---- update 1\nx\n---- update 2\nb\n"));
            var many = string.Join("\n", Enumerable.Range(0, 300).Select(i => "line" + i));
            var kept = ReportCore.LastRun(many).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(ReportCore.MaxLogLines, kept.Length);
            Assert.Equal("line100", kept[0]);
        }

        [Fact]
        public void EnvelopeDeclaresUtf8ByteLengths()
        {
            var body = Encoding.UTF8.GetString(ReportCore.BuildEnvelope("{\"m\":\"é\"}", "abc", "log"));
            var lines = body.Split('\n');
            Assert.StartsWith("{\"event_id\":\"abc\",\"dsn\":", lines[0]);
            Assert.Equal("{\"type\":\"event\",\"length\":10,\"content_type\":\"application/json\"}", lines[1]);
            Assert.Equal("{\"m\":\"é\"}", lines[2]);
            Assert.Equal("{\"type\":\"attachment\",\"length\":3,\"filename\":\"install-log.txt\",\"content_type\":\"text/plain\"}", lines[3]);
            Assert.Equal("log", lines[4]);
        }
    }
}
