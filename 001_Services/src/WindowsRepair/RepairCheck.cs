/* One step of the Windows repair as the repair screen lists it: name, status text and state ("waiting", "running", "done"). */
namespace Services.WindowsRepair
{
    public class RepairCheck
    {
        public string Name { get; set; }
        public string Status { get; set; }
        public string State { get; set; }
    }
}
