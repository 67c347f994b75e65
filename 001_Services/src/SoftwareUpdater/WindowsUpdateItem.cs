/* A Windows update waiting to be installed: its update id, title, KB number, whether it is a
   security update, and how important Windows rates it. */
namespace Services.SoftwareUpdater
{
    public class WindowsUpdateItem
    {
        public string UpdateId { get; set; }
        public string Title { get; set; }
        public string Kb { get; set; }
        public bool IsSecurity { get; set; }
        public string Importance { get; set; }
    }
}
