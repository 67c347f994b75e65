/*
 * Runs a test scan as a fixed sequence of time-limited category scans, then turns the findings
 * into a summary for the user and a scan-history record. RunCategory wraps one category. It skips
 * categories that are not Enabled, marks the category Scanning, runs its work inside a
 * CategoryScope built from the scan token and ScanCategoryTimeout, and records Completed or
 * Failed. PerformScanTestScanAsync first resets previous results and calls RunCategory for each
 * category in turn. It then commits Errors through a UI-thread callback that fills the summary
 * properties, and finally stores the scanned items in history on a background task.
 */
using System;
using System.IO;
using System.Linq;
using System.Security;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Autofac;
using Microsoft.Win32;
using Prism.Events;
using Prism.Mvvm;
using Services.Definitions;
using Services.Interfaces;
using Services.Models;
using Services.Reporsitories;
using Microsoft.Practices.ServiceLocation;
using Services.Utils;
using FennoLin.Interfaces;
using FennoLin.Interfaces.ViewModels;
using FennoLin.ViewModels.Antispyware;

namespace FennoLin.ViewModels
{
    internal partial class ScanRepairViewModel : BindableBase, IScanRepairViewModel
    {
        /// <summary>
        /// Returns true whether the category was skipped, completed or timed out, so one timed-out
        /// category never stops the ones after it; only exceptions other than
        /// ScanCategoryCancellationException reach the caller.
        /// </summary>
        private async Task<bool> RunCategory(string key, CancellationToken scanCancellationToken,
    Func<CategoryScope, Task> scanWork, Func<Task<bool>> directWork = null)
        {
            using (var slot = Services.Utils.ScanPlan.Slot(scanCancellationToken))
            {
                if (CategoryState(key) != CategoryScanState.Enabled)
                    return true;

                if (directWork == null && scanWork == null)
                    return true;

                SetCategoryState(key, true, CategoryScanState.Scanning);

                // The scope is disposed in the finally block however the work ends.
                var scope = CategoryScope.Create(scanCancellationToken, ScanCategoryTimeout);
                try
                {
                    // When both delegates are given, directWork wins and scanWork is ignored;
                    // directWork's bool result is discarded.
                    if (directWork != null)
                        await Task.Run(directWork, scope.Token);
                    else
                        await scope.RunBounded(async env => { await scanWork(env); return true; });

                    SetCategoryState(key, false, CategoryScanState.Completed);
                    return true;
                }
                catch (ScanCategoryCancellationException exception)
                {
                    // A timeout is logged and marks the category Failed, yet the method still
                    // returns true.
                    _logger.Warning("Scan category timed out: " + key, exception);
                    SetCategoryState(key, false, CategoryScanState.Failed);
                    return true;
                }
                catch (Exception)
                {
                    SetCategoryState(key, false, CategoryScanState.Failed);
                    throw;
                }
                finally
                {
                    scope.Dispose();
                }
            }
        }

        private async Task<bool> PerformScanTestScanAsync(CancellationToken scanCancellationToken)
        {
            using (var slot = Services.Utils.ScanPlan.Slot(scanCancellationToken))
            {
                CleanErrorModels();
                
                // Item states and fix results are cleared only when _cachedAlertBeforeActions is
                // false; otherwise earlier entries keep their state.
                if (!_cachedAlertBeforeActions)
                {
                    foreach (var err in Errors)
                        foreach (var item in err.Items)
                        {
                            item.ItemState = FixItemEntryState.Default;
                            item.FixResult = null;                            
                        }
                    OnPropertyChanged(nameof(Errors));
                }

                IsFreeScan = false;
                RiskNote = "";
                this.WipeOut = false;

                var targets = new ErrorList();

                //--------------------------- registry ---------------------------
                {
                    await RunCategory("registry", scanCancellationToken, c => ScanRegistryAsync(c.Token));
                }

                //--------------------------- application ---------------------------
                {
                    await RunCategory("appjunk", scanCancellationToken, c => ScanApplicationsAsync(c.Token));
                }

                //--------------------------- files ---------------------------
                {
                    await RunCategory("cleaner", scanCancellationToken, c => ScanFilesAsync(c.Token));
                }

                //---------------------------- special ------------------------------

                await RunCategory("registry", scanCancellationToken, c => ScanRegistryAsync(c.Token));
                await RunCategory("appjunk", scanCancellationToken, c => ScanApplicationsAsync(c.Token));

                // True when at least one spyware option is a drive option accepted by SpySel; only
                // then does the drive scan run and the spyware list show what it found.
                var driveSelected = SpywareScanSettings.Any(o => o.IsDriveOption && SpySel(o));

                if (driveSelected)
                {
                    // ScanSpyware is synchronous, so it is wrapped in RunBounded to keep it under
                    // the category limit.
                    await RunCategory("special", scanCancellationToken, c => c.RunBounded(t =>
                    { ScanSpyware(t); return true; }));
                }

                if (driveSelected)
                {
                    ShowSpywareFound();
                }

                //--------------------FINAL ------------------------------
                Errors = _collector.TryCommitDirect(Execute.OnUIThreadAsync, returnValue =>
                {
                    // The summary text has three forms: a count of 0 gives the fixing message, 1
                    // the singular question, and any other count, such as 3, the plural question.
                    var count = TotalScannedCount();
                    BypassValueDisplay = true;
    
                    ValueDisplay = count == 0
                        ? "...Fixing any potential issues found..."
                        : "Norton Power Eraser has completed its analysis and found " + count + " items to inspect. What would you like to do with" + (count == 1 ? " this item?" : " these items?");
    
                    BypassValueDisplay = false;
                    IsFreeScan = false;
                    RiskNote = AnyCategoryFailed ? "Only some significant technical data was tested." : "The item(s) found present at least several Internet security risks.";
    
                    CheckScanInfo(returnValue.VisibleCategories);
                    OnPropertyChanged(nameof(TestScanSummary));
    
                    ScanType = ScanTypes.Test;
                    // This is the number of visible categories matching IsCleanerCategory, stored
                    // as text; two matches give "2".
                    CleanersCount = returnValue.VisibleCategories.Count(IsCleanerCategory).ToString();
    
                    CheckScanInfo();
                    OnPropertyChanged(nameof(TestScanSummary));
                }, scanCancellationToken, Definitions.ScanCategoryTimeout * 2);

                // The commit was allowed twice ScanCategoryTimeout; if that ran out, Errors holds
                // the findings collected so far, and the names in Incomplete are logged.
                if (!Errors.IsComplete)
                   _logger.Warning("Final result assembly hit its Normal-mode time budget; using already-collected findings. " + string.Join(",", Errors.Incomplete));

                if (CategoryState("special").ToString() == "Scanning") SetCategoryState("special", false, CategoryScanState.Failed);

                // Not awaited, so the method returns before the rows are stored; failures are
                // logged rather than passed to the caller.
                Task.Run(() =>
                {
                    try
                    {
                        // Name depends on item type: the key for registry items, folder and file
                        // name joined by " | " for file items, the path for spyware file items,
                        // otherwise UNKNOWN.
                        var items = Errors.SelectMany(e => e.Items).Select(e => new ScanCleanHistoryItem()
                        {
                            Category = e.Category, RootCategory = e.RootCategory,
                            Name = e is RegistryErrorItem ? (e as RegistryErrorItem).Key
                            : (e is FileErrorItem ? (e as FileErrorItem).FolderName + " | " + (e as FileErrorItem).FileName
                            : (e is FileSpywareErrorItem ? (e as FileSpywareErrorItem).Path : "UNKNOWN"))
                        }).ToList();
                        _scanHistroyRepository.InsertScanHistoryItems(items);

                        ServiceLocator.Current.GetInstance<Autofac.IContainer>().Resolve<ISettingsViewModel>().UpdateScanResults();
                    }
                    catch (Exception ex) { _logger.Error("[scan] history rows", ex); }
                });

                // Reflects only whether final assembly finished, because each RunCategory call
                // yields true even after a timeout.
                return Errors.IsComplete;
            }
        }
    }
}
