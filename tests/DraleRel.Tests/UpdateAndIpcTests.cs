using System;
using System.Collections.Generic;
using Services.IPC;
using Xunit;

namespace DraleRel.Tests
{
    /* The local pipe between the programs: a second start's request reaches the running copy. */
    public class IpcTests
    {
        [Fact]
        public void MessageReachesTheServerWithItsFields()
        {
            var received = new List<IpcMessageData>();
            using (var server = new IcpServerService(m => { received.Add(m); return true; }, () => false))
            {
                server.Start();
                var sent = new IpcMessageData
                {
                    IpcMessage = IpcMessage.ShowScreen,
                    Screen = StartScreen.ForArgs(new[] { "--idle", "--screen", "Ransomware" }),
                    FileToShred = @"C:\a b\x.txt",
                    IdleMode = true,
                    ScanOnly = true,
                    SourcePopup = "scan-notification",
                    SpywareFolder = @"C:\Users\me\Downloads",
                    UninstallPath = @"C:\Program Files\App\app.exe",
                };
                Assert.True(new IcpClientService().SendIpcEvent(sent));
                Assert.False(new IcpClientService().GetIdleState());

                var got = Assert.Single(received);
                Assert.Equal(IpcMessage.ShowScreen, got.IpcMessage);
                Assert.Equal("ransomware", got.Screen);
                Assert.Equal(sent.FileToShred, got.FileToShred);
                Assert.True(got.IdleMode && got.ScanOnly && !got.IsLorvoDor && !got.IsTelranix);
                Assert.Equal(sent.SourcePopup, got.SourcePopup);
                Assert.Equal(sent.SpywareFolder, got.SpywareFolder);
                Assert.Equal(sent.UninstallPath, got.UninstallPath);
            }
        }

        [Fact]
        public void WithoutServerTheSendFailsAndIdleCannotBeAsked()
        {
            var client = new IcpClientService { ConnectTimeoutMs = 300 };
            Assert.False(client.SendIpcEvent(new IpcMessageData { IpcMessage = IpcMessage.ShowMainWindow }));
            Assert.ThrowsAny<Exception>(() => client.GetIdleState());
        }

        [Fact]
        public void RefusedOrFailingHandlerCountsAsNotDelivered()
        {
            using (var server = new IcpServerService(m => { if (m.IpcMessage == IpcMessage.ShredFile) throw new InvalidOperationException(); return false; }))
            {
                server.Start();
                Assert.False(new IcpClientService().SendIpcEvent(new IpcMessageData { IpcMessage = IpcMessage.ScanFolder }));
                Assert.False(new IcpClientService().SendIpcEvent(new IpcMessageData { IpcMessage = IpcMessage.ShredFile }));
            }
        }

        [Theory]
        [InlineData(new[] { "--screen", "secrets" }, "secrets")]
        [InlineData(new[] { "/startscan", "--screen=GameReport" }, "gamereport")]
        [InlineData(new[] { "--screen" }, null)]
        [InlineData(new[] { "--screen", "--idle" }, null)]
        [InlineData(new[] { "/tuneup" }, null)]
        public void StartScreenReadsTheScreenSwitch(string[] args, string expected)
        {
            Assert.Equal(expected, StartScreen.ForArgs(args));
        }
    }
}
