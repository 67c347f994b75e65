/*
 * ExtraItem is a plain data row behind a summary line: display strings, an untyped Data payload,
 * the matched detection and flags, ticked by default. NotCheckedList is a list of such rows that
 * also carries a NotCheckedReason for why they were left out.
 */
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

    // Ticked unless the customer unticks it.
    public bool Checked = true;
  }

  // The rows left out, and why, when the task has a reason to give.
  public class NotCheckedList : List<ExtraItem> {
    public NotCheckedReason Reason { get; set; }
  }
}
