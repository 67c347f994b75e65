/*
 * The optional driver updates Windows Update offers (the Windows Update Agent's COM session:
 * search "IsInstalled=0 and Type='Driver' and IsHidden=0"), and installing the ones picked: a
 * restore point first (System Restore's CreateRestorePoint, device-driver type), then the picks are
 * found again in a fresh search, downloaded and installed together. A search that outlasts its
 * time limit throws TimeoutException; a cancelled one OperationCanceledException. An install that
 * cannot run at all reports every pick as failed with the reason.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Threading;
using System.Threading.Tasks;

namespace Services.DriversUpdater
{
    public class OptionalDriverService
    {
        private const string Criteria = "IsInstalled=0 and Type='Driver' and IsHidden=0";

        public TimeSpan SearchTimeout { get; set; } = TimeSpan.FromMinutes(2);

        public List<OptionalDriver> List(TimeSpan limit, CancellationToken token)
        {
            var search = Task.Run(() => Search().Select(u => (OptionalDriver)DriverOf(u)).ToList());
            if (!search.Wait((int)(limit > TimeSpan.Zero ? limit : SearchTimeout).TotalMilliseconds, token))
                throw new TimeoutException("Windows Update did not answer the driver search in time");
            return search.Result;
        }

        public OptionalDriverInstallReport Install(List<OptionalDriver> picks)
        {
            var report = new OptionalDriverInstallReport();
            try
            {
                report.RestorePointCreated = CreateRestorePoint("Before installing optional drivers");
                if (!report.RestorePointCreated) report.Notes.Add("No restore point could be made before the drivers were installed.");
                InstallPicks(picks, report);
            }
            catch (Exception e)
            {
                foreach (var d in picks.Where(p => report.Results.All(r => r.Driver != p)))
                    report.Results.Add(new OptionalDriverInstallResult { Driver = d, Outcome = DriverInstallOutcome.Failed, Error = e.Message });
            }
            if (report.RebootRequired) report.Notes.Add("Restart your PC to finish installing the drivers.");
            return report;
        }

        private void InstallPicks(List<OptionalDriver> picks, OptionalDriverInstallReport report)
        {
            dynamic session = NewSession();
            var offered = Search((object)session).ToDictionary(u => (string)u.Identity.UpdateID, u => u);
            dynamic updates = Activator.CreateInstance(Type.GetTypeFromProgID("Microsoft.Update.UpdateColl", true));
            var queued = new List<OptionalDriver>();
            foreach (var d in picks)
            {
                dynamic update;
                if (d.UpdateId == null || !offered.TryGetValue(d.UpdateId, out update))
                {
                    report.Results.Add(new OptionalDriverInstallResult { Driver = d, Outcome = DriverInstallOutcome.NotOffered, Error = "Windows Update no longer offers this driver" });
                    continue;
                }
                if (!(bool)update.EulaAccepted) update.AcceptEula();
                updates.Add(update);
                queued.Add(d);
            }
            if (queued.Count == 0) return;
            dynamic downloader = session.CreateUpdateDownloader();
            downloader.Updates = updates;
            downloader.Download();
            dynamic installable = Activator.CreateInstance(Type.GetTypeFromProgID("Microsoft.Update.UpdateColl", true));
            var installing = new List<OptionalDriver>();
            for (int i = 0; i < queued.Count; i++)
            {
                if ((bool)updates.Item(i).IsDownloaded) { installable.Add(updates.Item(i)); installing.Add(queued[i]); }
                else report.Results.Add(new OptionalDriverInstallResult { Driver = queued[i], Outcome = DriverInstallOutcome.DownloadFailed, Error = "The driver could not be downloaded" });
            }
            if (installing.Count == 0) return;
            dynamic installer = session.CreateUpdateInstaller();
            installer.Updates = installable;
            dynamic result = installer.Install();
            report.RebootRequired = (bool)result.RebootRequired;
            for (int i = 0; i < installing.Count; i++)
            {
                dynamic one = result.GetUpdateResult(i);
                int code = (int)one.ResultCode;
                bool ok = code == 2 || code == 3;
                var d = installing[i];
                report.Results.Add(new OptionalDriverInstallResult
                {
                    Driver = d,
                    Outcome = !ok ? DriverInstallOutcome.Failed : string.IsNullOrEmpty(d.InstalledVersion) ? DriverInstallOutcome.Installed : DriverInstallOutcome.Updated,
                    Error = ok ? null : "Windows Update result " + code + " (0x" + ((int)one.HResult).ToString("X8") + ")",
                });
                if (ok) report.Installed++;
            }
        }

        private static dynamic NewSession()
        {
            return Activator.CreateInstance(Type.GetTypeFromProgID("Microsoft.Update.Session", true));
        }

        private static List<dynamic> Search(object existing = null)
        {
            dynamic session = existing ?? NewSession();
            dynamic searcher = session.CreateUpdateSearcher();
            dynamic result = searcher.Search(Criteria);
            var updates = new List<dynamic>();
            foreach (dynamic u in result.Updates) updates.Add(u);
            return updates;
        }

        private static OptionalDriver DriverOf(dynamic u)
        {
            DateTime? date = null;
            try { date = (DateTime)u.DriverVerDate; } catch (Exception) { }
            return new OptionalDriver
            {
                UpdateId = (string)u.Identity.UpdateID, Title = (string)u.Title, Description = (string)u.Description,
                DriverModel = (string)u.DriverModel, DriverProvider = (string)u.DriverProvider, DriverClass = (string)u.DriverClass,
                DriverHardwareId = (string)u.DriverHardwareID, DriverVerDate = date,
            };
        }

        // Restore point type 10 = device driver install, event 100 = the start of a system change.
        private static bool CreateRestorePoint(string description)
        {
            try
            {
                using (var restore = new ManagementClass(@"\\.\root\default", "SystemRestore", null))
                    return Convert.ToInt32(restore.InvokeMethod("CreateRestorePoint", new object[] { description, 10, 100 })) == 0;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
