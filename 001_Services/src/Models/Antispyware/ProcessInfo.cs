/*
 * A running process as the process monitor lists it.
 */
using Services.TrustRating;

namespace Services.Models.Antispyware
{
    public class ProcessInfo
    {
        public int Pid { get; set; }
        public string Name { get; set; }
        public string Path { get; set; }
        public double MemoryMB { get; set; }
        public float CpuPercent { get; set; }
        public TrustResult Trust { get; set; }
    }
}
