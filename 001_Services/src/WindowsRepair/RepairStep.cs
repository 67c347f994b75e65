/* One step of the Windows repair: its name, where it is, and what it found once done. */
namespace Services.WindowsRepair
{
    public class RepairStep
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public RepairStepState State { get; set; }
        public string Result { get; set; }
    }
}
