/* One browser's saved sign-ins: how many passwords it keeps (negative when they could not be read, with Note saying why), for which sites, and its profile folders. */
using System.Collections.Generic;

namespace Services.SecurityExtras
{
    public class BrowserAccounts
    {
        public string Browser { get; set; }
        public long SavedPasswords { get; set; }
        public List<string> PasswordSites { get; set; } = new List<string>();
        public string Note { get; set; }
        public List<string> Profiles { get; set; } = new List<string>();
    }
}
