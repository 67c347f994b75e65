/* One row of the repair screen's crash list: its title and detail, the button text, and the group behind it. */
namespace Services.WindowsRepair
{
    public class CrashRow
    {
        public CrashGroup Data { get; set; }
        public string Title { get; set; }
        public string Detail { get; set; }
        public string Action { get; set; }
        public bool IsDriver { get; set; }
    }
}
