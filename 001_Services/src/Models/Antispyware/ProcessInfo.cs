/*
 * A running process as the process monitor lists it.
 */
namespace Services.Models.Antispyware
{
    public class ProcessInfo
    {
        public int Pid { get; set; }
        public string Name { get; set; }
        public string Path { get; set; }
        public float CpuPercent { get; set; }
    }
}
