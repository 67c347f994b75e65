/*
 * A contract for recording scan history. ScanId names the current scan, while single items, group
 * summaries and object counts are written against it, and ClearOldData removes earlier records.
 */
using System;
using System.Collections.Generic;


namespace Services.Reporsitories.Interfaces
{
    public interface IScanHistoryRepository
    {
        String ScanId { get; set; }
        int AddScanHistoryItem();
        int CurrentScanSetComplete();
        int UpdateCurrentScannedObjects(UInt32 objectCount);
        int InsertScanHistoryGroupItem(String type, UInt32 scannedObjects, TimeSpan scanTime, String settings);
        int InsertScanHistoryItems(List<ScanCleanHistoryItem> scanHistoryItems);
        int ClearOldData();
    }
}
