/*
 * Totals over every scan and clean so far, for the statistics on the settings screen.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Services.Models;

namespace Services.Interfaces
{
    public interface IStatisticsEngine
    {
        int TotalScans { get; }
        int ErrorsToDate { get; }
        int ErrorsClearedToDate { get; }
        DateTime? LastScanTime { get; }
        ObservableCollection<StatisticsModel> Statistics { get; }
        void IncrementScansCount();
        Task Refresh();
    }
}
