/*
 * A contract for writing and reading cleaning history records, tied to a settable ScanId. Insert
 * and clear methods return an int whose meaning is left to implementers.
 */
using System;
using Services.Reporsitories;
using System.Collections.Generic;

namespace Services.Reporsitories.Interfaces
{
    public interface ICleanHistroyRepository
    {
        int InsertCleanItems(List<ScanCleanHistoryItem> cleanItems);
        int InsertCleanItem(ScanCleanHistoryItem cleanItem);
        List<ScanCleanHistoryItem> GetCleanHistory();
        int ClearOldData();
        String ScanId { get; set; }
    }
}
