/*
 * ExtraItem is a plain data row behind a summary line: display strings, an untyped Data payload,
 * the matched detection and flags, ticked by default; a changed setting's row can put it back. NotCheckedList is a list of such rows that
 * also carries a NotCheckedReason for why they were left out.
 */
using System;
using System.Collections.Generic;
using Services.Reputation;

namespace FennoLin.ViewModels.NewUi.Live {
  // One row behind a summary line, with the raw detail behind it, ready to clean.
  public class ExtraItem {
    public string Name;
    public string Detail;
    public string Size;
    public object Data;
    // Whether the location is on the monitor list.
    public bool Monitoring;
    // A threat's own name, whatever the row is called (the startup list names rows after the
    // program, not the malware family).
    public string ThreatName;
    // The definition this row matched, when there is one; otherwise null.
    public DetectionRef Detection;
    public bool Optional;
    public bool Manual;
    // The category the row counts toward, when it is not the one its list is kept under.
    public string Cat;
    // Puts a changed setting back (null for an action, which has nothing to put back); Revert does
    // the same and says whether it took, RevertDesc names what it puts back.
    public Action Restore;
    public Func<bool> Revert;
    public string RevertDesc;

    // Ticked unless the customer unticks it.
    public bool Checked = true;
  }

  // The rows left out, and why, when the task has a reason to give.
  public class NotCheckedList : List<ExtraItem> {
    public NotCheckedReason Reason { get; set; }
  }
}
