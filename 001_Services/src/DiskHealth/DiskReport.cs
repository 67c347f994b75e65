/* One drive's health: its name (volume labels and letters), model and kind, the SMART reading
   behind it (null when the drive shares none), the verdict, and the line shown when there is no
   reading. */
namespace Services.DiskHealth
{
    public class DiskReport
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string Line { get; set; }
        public DiskReading Reading { get; set; }
        public DiskVerdict Verdict { get; set; }
    }

    /// <summary>What the drive's reliability counters said; a value the drive does not report is null.</summary>
    public class DiskReading
    {
        public bool IsUsb { get; set; }
        public bool IsSsd { get; set; }
        public int? TemperatureC { get; set; }
        public int? WearPercent { get; set; }
        public int? PowerOnHours { get; set; }
        public long? UncorrectedErrors { get; set; }
        /// <summary>Windows' own health status of the drive: 0 healthy, 1 warning, 2 unhealthy.</summary>
        public int HealthStatus { get; set; }
    }
}
