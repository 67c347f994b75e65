/*
 * One line of the scan statistics on the settings screen: an error category with the errors found
 * in it and the errors cleaned, to date.
 */
namespace Services.Models
{
    public class StatisticsModel
    {
        public string Category { get; set; }
        public int ErrorsFound { get; set; }
        public int ErrorsCleaned { get; set; }
    }
}
