/*
 * How exposed the user's credentials are, from what AccountProtection reads: every browser that
 * keeps saved passwords is one alert (a password stealer takes them all at once), and the result
 * also counts the passwords and the sites they open.
 */
using System.Collections.Generic;
using System.Linq;
using Services.SecurityExtras;

namespace Services.Credentials
{
    public static class ExposureStatus
    {
        public class Result
        {
            public int Alerts { get; set; }
            public long SavedPasswords { get; set; }
            public int Sites { get; set; }
            /// <summary>The browsers that keep saved passwords.</summary>
            public List<string> Browsers { get; set; } = new List<string>();
        }

        public static Result Evaluate(IEnumerable<BrowserAccounts> accounts)
        {
            var holding = (accounts ?? Enumerable.Empty<BrowserAccounts>()).Where(a => a != null && a.SavedPasswords > 0).ToList();
            return new Result
            {
                Alerts = holding.Count,
                SavedPasswords = holding.Sum(a => a.SavedPasswords),
                Sites = holding.SelectMany(a => a.PasswordSites ?? new List<string>()).Distinct(System.StringComparer.OrdinalIgnoreCase).Count(),
                Browsers = holding.Select(a => a.Browser).ToList(),
            };
        }
    }
}
