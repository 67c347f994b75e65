using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Services;
using Services.Definitions;
using Xunit;

namespace DraleRel.Tests
{
    public class ReportSendFormTests
    {
        public ReportSendFormTests() { TestData.Isolate(); }

        static List<SystemItem> Items() => new List<SystemItem> { new SystemItem { DisplayName = "Updater", Value = "updater.exe -bg", Type = SystemItemType.Service } };

        [Fact]
        public void AProReportIsPostedAndItsReferenceKept()
        {
            using (var server = StandIn.Start(TestData.NewFolder()))
            {
                var form = new ReportSendForm(true, server.BaseAddress.TrimEnd('/') + "/fennolin/system-report.php");
                int changes = 0;
                form.Changed += () => changes++;
                if (!form.HasKnownEmail)
                {
                    Assert.True(form.ShowEmailField);
                    Assert.False(form.CanSend);
                    form.Email = " me@example.com ";
                }
                form.Note = new string('n', 1200);
                Assert.Equal(1000, form.Note.Length);
                Assert.True(form.CanSend);

                var result = form.Send(Items());
                Assert.True(result.Sent);
                Assert.Equal(32, result.TicketId.Length);
                Assert.False(form.IsBusy);
                Assert.True(changes >= 3);
                var stored = File.ReadAllText(Directory.GetFiles(Path.Combine(server.Folder, "received")).Single());
                Assert.Contains("\"Type\":\"system\"", stored);
                Assert.Contains("updater.exe -bg", stored);
                Assert.Contains(form.ReplyTo, stored);
            }
        }

        [Fact]
        public void AFreeCopyCannotSendAndADownServerIsNoConnection()
        {
            var free = new ReportSendForm(false, "http://127.0.0.1:9/x") { Email = "me@example.com" };
            Assert.False(free.CanSend);
            Assert.Null(free.Send(Items()));
            Assert.Null(free.KnownEmail);

            string address;
            using (var server = StandIn.Start(TestData.NewFolder())) address = server.BaseAddress;
            var form = new ReportSendForm(false, address.TrimEnd('/') + "/fennolin/system-report.php");
            form.LicenseChanged(true);
            form.Email = "me@example.com";
            var result = form.Send(Items());
            Assert.False(result.Sent);
            Assert.True(result.NoConnection);
            // The preview is the same report, without hashes.
            Assert.Contains("Updater", form.BuildJson(Items()));
            Assert.DoesNotContain("Md5", form.BuildJson(Items()));
        }
    }
}
