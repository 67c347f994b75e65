/* What switching a mode on did: how many programs went to sleep, how many extra copies were closed, and their names. */
namespace Services.Modes
{
    public class ModeResult
    {
        public Mode Mode { get; set; }
        public long AppsSlept { get; set; }
        public long CopiesClosed { get; set; }
        public string Names { get; set; }
    }
}
