/* One Windows security setting the check looked at, and whether it is an issue. */
namespace Services.SecurityChecks
{
    public class SecurityCheckItem
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public bool IsIssue { get; set; }
        public string CurrentStatus { get; set; }
        public string RecommendedStatus { get; set; }
        public SecurityRepair Repair { get; set; }
        /// <summary>The firewall profile ("Domain", "Private", "Public") for EnableFirewall rows.</summary>
        public string FirewallProfile { get; set; }
    }
}
