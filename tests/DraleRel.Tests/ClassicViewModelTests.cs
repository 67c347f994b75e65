using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FennoLin.Interfaces;
using FennoLin.ViewModels;
using Services;
using Services.Definitions;
using Services.Infrastructure;
using Services.Interfaces;
using Services.Interfaces.Antispyware;
using Services.Scanning;
using Services.SimpleFileScanner;
using Services.Utils;
using Xunit;

namespace DraleRel.Tests
{
    /* The classic scan results tiles and live counts, and activation through the register view model. */
    public class ClassicViewModelTests
    {
        [Fact]
        public async Task CustomLocationFindingsBecomeTheirResultsTile()
        {
            var folder = TestData.NewFolder();
            File.WriteAllBytes(Path.Combine(folder, "a.tmp"), new byte[100]);
            File.WriteAllBytes(Path.Combine(folder, "b.tmp"), new byte[200]);
            var single = Path.Combine(TestData.NewFolder(), "c.log");
            File.WriteAllBytes(single, new byte[50]);

            var results = new ScanResultsViewModel();
            var live = new LiveScanCounts();
            var scanner = new SimpleFileScannerService(new LoggerNoLog(), new ScanExclusions());
            scanner.SimpleFileScanProgressUpdated += (s, e) =>
            {
                live.Add(e.Errors);
                foreach (var fix in e.Errors) results.OnError(fix);
            };
            await scanner.Scan(new List<SimpleFileScanRule>
            {
                new SimpleFileScanRule { Path = folder },
                new SimpleFileScanRule { Path = single, IsFile = true }
            }, CancellationToken.None);

            var custom = results.GroupOf(ScanResultsViewModel.CustomLocationsArea);
            Assert.Equal(3UL, custom.Count);
            Assert.Equal(350UL, custom.Size);
            Assert.Equal(3UL, results.TotalCount);
            Assert.All(results.Groups.Where(g => g != custom), g => Assert.False(g.HasErrors));
            Assert.Equal(2, live.Junk);
            Assert.Equal(0, live.Registry + live.Cookies);
        }

        [Fact]
        public void AFailedTaskRunEndsOnceAsCancelledInsteadOfThrowing()
        {
            var ends = new List<bool>();
            var run = new TaskRunViewModel<int>(t => Task.FromException<int>(new InvalidOperationException("failed")), (r, cancelled) => ends.Add(cancelled));

            Assert.Null(AsyncVoidErrors.During(run.Start));
            Assert.Equal(new[] { true }, ends);
        }

        [Fact]
        public void FindingsGoToTheirAreaAndQuietBatchesNotifyOnceAtTheEnd()
        {
            var results = new ScanResultsViewModel();
            var changed = new List<string>();
            results.PropertyChanged += (s, e) => changed.Add(e.PropertyName);

            results.Quiet = true;
            results.OnError(new FileFix(ErrorTypes.CHRCacheFiles, "*", "cache", "", "", 4, 4096, true));
            results.OnError(new FileFix(ErrorTypes.FXCookieFiles, "*", "cookies", "", "", 1, 10, false));
            results.OnError(new FileFix(ErrorTypes.TemporaryFiles, "*", "temp", "", "", 2, 20, false));
            results.OnError(new FileSpyware { Path = "x.exe", Name = "Threat" });
            results.OnError("not a finding");
            results.Quiet = false;
            Assert.Empty(changed);

            results.NotifyPropertyChanged();
            Assert.Contains(string.Empty, changed);
            Assert.Equal(5UL, results.GroupOf(ScanResultsViewModel.BrowsersArea).Count);
            Assert.Equal(4106UL, results.GroupOf(ScanResultsViewModel.BrowsersArea).Size);
            Assert.Equal(2UL, results.GroupOf(ScanResultsViewModel.WindowsArea).Count);
            Assert.Equal(1UL, results.GroupOf(ScanResultsViewModel.SpywareArea).Count);
            Assert.Equal(0UL, results.GroupOf(ScanResultsViewModel.SpywareArea).Size);

            var live = new LiveScanCounts();
            live.Add(new IFix[] { new FileFix(ErrorTypes.FXCookieFiles, "*", "c", "", "", 1, 1, false), new Services.AppScanner.RegistryFix(ErrorTypes.EmptyKey, @"HKCU\x", "", "", "") });
            Assert.Equal(1, live.Cookies);
            Assert.Equal(1, live.Registry);
            live.Reset();
            Assert.Equal(0, live.Cookies + live.Registry + live.Junk);

            results.ApplicationFileSize += 7;
            results.ResetStatistics();
            Assert.Equal(0UL, results.TotalCount);
            Assert.Equal(0UL, results.ApplicationFileSize);
        }

        sealed class SlowBackups : IRegistryBackupService
        {
            public readonly List<TaskCompletionSource<List<Services.Models.RegistryBackup.RegistryBackupInfo>>> Asked =
                new List<TaskCompletionSource<List<Services.Models.RegistryBackup.RegistryBackupInfo>>>();
            public Task<List<Services.Models.RegistryBackup.RegistryBackupInfo>> GetBackupsAsync()
            {
                var answer = new TaskCompletionSource<List<Services.Models.RegistryBackup.RegistryBackupInfo>>();
                Asked.Add(answer);
                return answer.Task;
            }
            public Task<Services.Models.RegistryBackup.RegistryBackupResult> DeleteBackupsAsync(List<Services.Models.RegistryBackup.RegistryBackupInfo> backups) => Task.FromResult(new Services.Models.RegistryBackup.RegistryBackupResult());
            public Task<Services.Models.RegistryBackup.RegistryBackupResult> RestoreBackupAsync(Services.Models.RegistryBackup.RegistryBackupInfo backup) => Task.FromResult(new Services.Models.RegistryBackup.RegistryBackupResult());
        }

        [Fact]
        public void AReloadWhileTheFirstLoadWaitsListsEachBackupOnce()
        {
            var old = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(null);
            try
            {
                var service = new SlowBackups();
                var list = new FennoLin.ViewModels.RegistryBackup.RegistryBackupListViewModel(service);
                list.LoadBackups();
                Assert.Equal(2, service.Asked.Count);

                var backup = new Services.Models.RegistryBackup.RegistryBackupInfo { Name = "one", CreatedTime = DateTime.Now };
                foreach (var answer in service.Asked)
                    answer.SetResult(new List<Services.Models.RegistryBackup.RegistryBackupInfo> { backup });

                Assert.Single(list.Backups);
                Assert.False(list.IsBusy);
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(old);
            }
        }
    }

    [Collection("ProductRegistry")]
    public class RegisterViewModelTests : IDisposable
    {
        readonly TestProductKey _key = new TestProductKey();

        public RegisterViewModelTests() { new SubscriptionUtils().RemoveSubscriptionInfromation(false); }

        public void Dispose()
        {
            new SubscriptionUtils().RemoveSubscriptionInfromation(false);
            _key.Dispose();
        }

        sealed class Alerts : IInteractionService
        {
            public readonly List<string> Shown = new List<string>();
            public void ShowActivationWindow() { }
            public Task<IEnumerable<string>> GetUserSelectedFilesAsync(bool multiSelect = true) => Task.FromResult(Enumerable.Empty<string>());
            public Task<bool> ShowConfirmationAsync(string message, string title) => Task.FromResult(false);
            public Task ShowAlertAsync(string message, string title) { Shown.Add(message); return Task.CompletedTask; }
            public Task<string> GetSaveFilePathAsync(string filter = null, string defaultExt = "*.txt", string title = null) => Task.FromResult<string>(null);
            public Task<string> GetFolderPathAsync(string title = null) => Task.FromResult<string>(null);
        }

        [Fact]
        public void ActivationRefusedLeavesTheCopyFreeAndReportsTheFailure()
        {
            var alerts = new Alerts();
            var register = new RegisterViewModel(new LoggerNoLog(), alerts, null);
            register.ActivationCode = " ABCD-EFGH-JKLM-NPQR ";

            Assert.True(register.RegisterTabButtonClick.CanExecute(null));
            register.RegisterTabButtonClick.Execute(null);

            Assert.False(register.IsActivated);
            Assert.NotEqual(RegistrationResponseTypes.RegisteredPaid, new SubscriptionUtils().getRegistrationStatus("", false));
            Assert.Contains(register.LastResult, new[] { RegisterViewModel.OfflineResult, RegisterViewModel.InvalidCodeResult, RegisterViewModel.ServerBusyResult });
            Assert.Equal(new[] { register.LastResult }, alerts.Shown);

            register.QuietResult = true;
            register.ActivationCode = "";
            register.RegisterTabButtonClick.Execute(null);
            Assert.Equal("Please enter your activation code.", register.LastResult);
            Assert.Single(alerts.Shown);
        }

        [Fact]
        public void AProOnlyActionOnAFreeCopyAsksForActivationAndDoesNotGoAhead()
        {
            var ask = new ActivateProductViewModel(null);
            int asked = 0;
            ask.ShowActivationRequest.Raised += (s, e) => { asked++; e.Callback(); };

            Assert.False(ask.AskUserToRegisterProductIfNotRegistered());
            Assert.Equal(1, asked);
        }
    }
}
