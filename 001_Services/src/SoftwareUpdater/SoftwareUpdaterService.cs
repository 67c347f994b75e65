/*
 * The software updater, through winget. A check runs "winget upgrade" and reads its table: with
 * programs to update the result is Updated (with the list, ignored programs marked), with none
 * Completed; without winget the check is Skipped (WingetDisabled), one that stops on its own Failed,
 * a cancelled one WasCancelled. Every finished check is also announced through WingetResultReady
 * (and the instance's ScanResult). Updating runs "winget upgrade --id <id> --exact --silent"; its
 * exit code gives the status, and a successful update is verified by reading the installed version
 * back ("winget list"); a failed one looks up the installer's address for a manual download.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Services.Interfaces;
using Services.Interfaces.SoftwareUpdater;
using Services.Models;

namespace Services.SoftwareUpdater
{
    public class SoftwareUpdaterService : ISoftwareUpdaterService
    {
        private const string Agreements = " --accept-source-agreements --disable-interactivity";
        private static int _verifying;
        private readonly ILog _logger;

        public SoftwareUpdaterService(ILog logger)
        {
            _logger = logger;
        }

        public static event Action<SoftwareUpdateScanResult> WingetResultReady;

        public event EventHandler<SoftwareUpdateScanResultEventArgs> ScanResult;

        /// <summary>True while an update's installed version is being read back.</summary>
        public static bool VerificationInProgress => _verifying > 0;

        /// <summary>How winget is started; the path and arguments give its exit code and output.</summary>
        public static Func<string, CancellationToken, Tuple<int, string>> Winget { get; set; } = RunWinget;

        public static void RaiseWingetResultReady(SoftwareUpdateScanResult result)
        {
            WingetResultReady?.Invoke(result);
        }

        public static Task<SoftwareUpdateScanResult> ScanSoftwareAsync(CancellationToken token)
        {
            return Task.Run(() =>
            {
                SoftwareUpdateScanResult result;
                try
                {
                    var run = Winget("upgrade --include-unknown" + Agreements, token);
                    var updates = WingetOutput.Upgrades(run.Item2);
                    foreach (var u in updates) u.IsIgnored = IgnoredSoftwareUpdates.IsIgnored(u.Name);
                    result = new SoftwareUpdateScanResult { State = updates.Count > 0 ? SoftwareScanState.Updated : SoftwareScanState.Completed, Via = "winget", Updates = updates };
                }
                catch (OperationCanceledException)
                {
                    result = SoftwareUpdateScanResult.NotChecked(SoftwareScanReason.WasCancelled, "winget");
                }
                catch (Win32Exception)
                {
                    result = new SoftwareUpdateScanResult { State = SoftwareScanState.Skipped, Reason = SoftwareScanReason.WingetDisabled, Via = "none" };
                }
                catch (Exception)
                {
                    result = SoftwareUpdateScanResult.NotChecked(SoftwareScanReason.Failed, "winget");
                }
                RaiseWingetResultReady(result);
                return result;
            });
        }

        public async Task<SoftwareUpdateScanResult> ScanAsync(CancellationToken token)
        {
            var result = await ScanSoftwareAsync(token);
            ScanResult?.Invoke(this, new SoftwareUpdateScanResultEventArgs(result));
            return result;
        }

        public async Task<List<SoftwareUpdate>> GetSoftwareUpdatesAsync()
        {
            return (await ScanSoftwareAsync(CancellationToken.None)).Updates;
        }

        public async Task<SoftwareUpdateStatus> UpdateAppAsync(string id)
        {
            return (await UpdateAppAsync(new SoftwareUpdate { Id = id })).Status;
        }

        public Task<SoftwareUpdateResult> UpdateAppAsync(SoftwareUpdate app)
        {
            return Task.Run(() =>
            {
                var result = new SoftwareUpdateResult();
                try
                {
                    var run = Winget("upgrade --id \"" + app.Id + "\" --exact --silent --accept-package-agreements" + Agreements, CancellationToken.None);
                    result.ExitCode = run.Item1;
                    result.Status = StatusOf(run.Item1);
                    result.Message = LastLine(run.Item2);
                }
                catch (Exception e)
                {
                    _logger?.Error("[SoftwareUpdater] updating " + app.Id, e);
                    result.Status = SoftwareUpdateStatus.Failed;
                    result.Message = e.Message;
                    return result;
                }
                if (result.Succeeded && !string.IsNullOrEmpty(app.AvailableVersion)) Verify(app, result);
                if (!result.Succeeded) result.DownloadUrl = InstallerUrlOf(app.Id);
                return result;
            });
        }

        /// <summary>Winget's exit codes: 0 done, reboot needed, not applicable, no such package, hash mismatch, cancelled.</summary>
        public static SoftwareUpdateStatus StatusOf(int exitCode)
        {
            switch (unchecked((uint)exitCode))
            {
                case 0: return SoftwareUpdateStatus.OK;
                case 0x8A150109: case 0x8A15010A: return SoftwareUpdateStatus.RestartRequired;
                case 0x8A15002B: return SoftwareUpdateStatus.NotAvailble;
                case 0x8A150014: return SoftwareUpdateStatus.PackageMissing;
                case 0x8A150011: return SoftwareUpdateStatus.DownloadFileHashMismatch;
                case 0x8A150101: case 0x8A15010C: return SoftwareUpdateStatus.Cancelled;
                default: return SoftwareUpdateStatus.Failed;
            }
        }

        private void Verify(SoftwareUpdate app, SoftwareUpdateResult result)
        {
            Interlocked.Increment(ref _verifying);
            try
            {
                var listed = WingetOutput.Listed(Winget("list --id \"" + app.Id + "\" --exact" + Agreements, CancellationToken.None).Item2);
                result.ReportedVersion = listed;
                result.Verification = listed == null ? UpdateVerification.Unattempted
                    : listed == app.AvailableVersion ? UpdateVerification.Verified : UpdateVerification.Differs;
            }
            catch (Exception e)
            {
                _logger?.Warning("[SoftwareUpdater] verifying " + app.Id, e);
            }
            finally
            {
                Interlocked.Decrement(ref _verifying);
            }
        }

        private string InstallerUrlOf(string id)
        {
            try
            {
                var show = Winget("show --id \"" + id + "\" --exact" + Agreements, CancellationToken.None).Item2;
                return WingetOutput.Field(show, "Installer Url") ?? WingetOutput.Field(show, "Homepage");
            }
            catch (Exception) { return null; }
        }

        private static string LastLine(string output)
        {
            return (output ?? "").Replace("\r", "").Split('\n').Select(l => l.Substring(l.LastIndexOf('\b') + 1).Trim()).LastOrDefault(l => l.Length > 0);
        }

        private static Tuple<int, string> RunWinget(string arguments, CancellationToken token)
        {
            var local = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "WindowsApps", "winget.exe");
            var start = new ProcessStartInfo(File.Exists(local) ? local : "winget.exe", arguments)
            {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8,
            };
            using (var process = Process.Start(start))
            using (token.Register(() => { try { process.Kill(); } catch (Exception) { } }))
            {
                var output = process.StandardOutput.ReadToEndAsync();
                process.WaitForExit();
                token.ThrowIfCancellationRequested();
                return Tuple.Create(process.ExitCode, output.Result);
            }
        }
    }
}
