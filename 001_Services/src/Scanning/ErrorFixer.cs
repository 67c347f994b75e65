/*
 * The repair: for every ticked item of the results, deletes (or shreds, as the delete option in the
 * settings says) its junk files, removes its registry entry or moves its spyware file to the
 * quarantine. Registry entries are first exported to a .reg backup. Files in use are left in place
 * and listed on their item, which is then marked locked. What was removed goes into the clean
 * history under the history's current scan id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Services.Antispyware;
using Services.Interfaces;
using Services.Models;
using Services.Reporsitories;
using Services.Reporsitories.Interfaces;
using Services.Utils;

namespace Services.Scanning
{
    public class ErrorFixer : IErrorFixer
    {
        private readonly Publisher<ErrorFixProgressStatus> _status = new Publisher<ErrorFixProgressStatus>();
        private readonly ILog _logger;
        private readonly QuarantineService _quarantine;
        private readonly RegistryRepairUtils _registry;

        private readonly string _statisticsKey;
        private readonly IApplicationSettings _settings;

        public ErrorFixer(ILog logger, IApplicationSettings settings) : this(logger, QuarantineService.Default, UsageStatisticsUtils.StatisticsKey, settings)
        {
        }

        public ErrorFixer(ILog logger, QuarantineService quarantine, string statisticsKey, IApplicationSettings settings)
        {
            _logger = logger;
            _quarantine = quarantine;
            _statisticsKey = statisticsKey;
            _settings = settings;
            _registry = new RegistryRepairUtils(logger);
        }

        public IDisposable Subscribe(IObserver<ErrorFixProgressStatus> observer) => _status.Subscribe(observer);

        public Task<int> ErrorRepairStart(IEnumerable<ErrorModel> errors, ICleanHistroyRepository cleanHistory, CancellationToken cancellationToken)
        {
            return Task.Run(() =>
            {
                var work = (errors ?? Enumerable.Empty<ErrorModel>())
                    .SelectMany(e => (e.Items ?? new List<IErrorItem>()).Where(i => i != null && i.ShouldFix).Select(i => new { Model = e, Item = i }))
                    .ToList();
                BackUpRegistry(work.Select(w => w.Item).OfType<RegistryErrorItem>().ToList());

                var cleaned = new List<ScanCleanHistoryItem>();
                var fixedItems = new List<IErrorItem>();
                uint done = 0;
                int handled = 0;
                foreach (var w in work)
                {
                    if (cancellationToken.IsCancellationRequested) break;
                    bool fixedIt = false;
                    try
                    {
                        fixedIt = Fix(w.Item, cleanHistory);
                        w.Item.ItemState = fixedIt ? FixItemEntryState.Fixed : w.Item.LockedOnClean ? FixItemEntryState.Locked : FixItemEntryState.Failed;
                        w.Item.FixResult = fixedIt ? FixResult.Ok() : FixResult.Not(w.Item.LockedOnClean ? CleanSkipReason.InUse : w.Item is FileErrorItem ? CleanSkipReason.AlreadyClean : CleanSkipReason.Refused);
                    }
                    catch (Exception ex)
                    {
                        _logger?.Error("[Repair] " + w.Item.Category, ex);
                        w.Item.ItemState = FixItemEntryState.Failed;
                        w.Item.FixResult = FixResult.Not(CleanSkipReason.Refused, ex.Message);
                    }
                    if (fixedIt)
                    {
                        done++;
                        // file items are written to the history by the file repair itself
                        if (!(w.Item is FileErrorItem)) cleaned.Add(HistoryItemOf(w.Item, cleanHistory?.ScanId));
                        fixedItems.Add(w.Item);
                    }
                    _status.Publish(new ErrorFixProgressStatus
                    {
                        ErrorItem = w.Item,
                        CurrentlyFixedCategory = w.Model.Category,
                        FixProgress = 100d * ++handled / work.Count,
                        FixedItems = done,
                        ErrorCount = (uint)work.Count
                    });
                }
                if (cleanHistory != null && cleaned.Count > 0)
                    cleanHistory.InsertCleanItems(cleaned);
                try
                {
                    if (fixedItems.Count > 0) StatisticsEngine.CountCleaned(_statisticsKey, fixedItems);
                }
                catch (Exception ex)
                {
                    _logger?.Error("[Repair] statistics", ex);
                }
                return (int)done;
            });
        }

        private bool Fix(IErrorItem item, ICleanHistroyRepository cleanHistory)
        {
            var file = item as FileErrorItem;
            if (file != null)
            {
                string root;
                var present = FileErrorRepairUtils.FilesOf(file, out root).Count;
                new FileErrorRepairUtils(_logger, null, cleanHistory).genericDeleteFile(file, true, _settings?.FileDeleteOption ?? ShredType.SimpleDeletion);
                return present > 0 && !file.LockedOnClean;
            }
            var reg = item as RegistryErrorItem;
            if (reg != null)
            {
                if (string.IsNullOrEmpty(reg.Value)) _registry.DeleteRegistryKey(reg.Key);
                else _registry.DeleteRegistryValue(reg.Key, reg.Value);
                return true;
            }
            var spy = item as FileSpywareErrorItem;
            if (spy != null)
            {
                if (spy.FileSpyware != null && new FileSpywareFixer(_logger, _quarantine).Fix(spy.FileSpyware)) return true;
                spy.LockedOnClean = File.Exists(spy.Path);
                return false;
            }
            return false;
        }

        private void BackUpRegistry(List<RegistryErrorItem> items)
        {
            if (items.Count == 0) return;
            try
            {
                var file = Path.Combine(RegistryExport.BackupFolder, "Repair_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + ".reg");
                RegistryExport.Export(items.Select(i => new KeyValuePair<string, string>(i.Key, i.Value)), file);
            }
            catch (Exception ex)
            {
                _logger?.Error("[Repair] registry backup", ex);
            }
        }

        /// <summary>The history line of a fixed item, named as the scan history names it.</summary>
        private static ScanCleanHistoryItem HistoryItemOf(IErrorItem item, string scanId)
        {
            var type = item is RegistryErrorItem ? ScanCleanHistoryItemType.Registry : ScanCleanHistoryItemType.File;
            var name = item is RegistryErrorItem ? (item as RegistryErrorItem).Key
                : item is FileSpywareErrorItem ? (item as FileSpywareErrorItem).Path : "UNKNOWN";
            return new ScanCleanHistoryItem { ScanId = scanId, Type = type, Name = name, Category = item.Category, RootCategory = item.RootCategory };
        }
    }
}
