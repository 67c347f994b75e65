/* One Secrets Guard alert: the program that read saved secrets, what it read, and the decision. */
using System;
using System.Collections.Generic;

namespace Services.SecretsGuard
{
    public class SecretsAlert
    {
        public class SecretRead
        {
            public string Kind { get; set; }
            public string Path { get; set; }
            public bool Decoy { get; set; }
        }

        public string Id { get; set; }
        public string Program { get; set; }
        public int Pid { get; set; }
        public string Trust { get; set; }
        public DateTime TimeUtc { get; set; }
        public List<SecretRead> Read { get; set; } = new List<SecretRead>();
        public string DownloadedFrom { get; set; }
        public DateTime? FileCreatedUtc { get; set; }
        /// <summary>Empty while open, then "blocked" or "allowed".</summary>
        public string Decision { get; set; }
    }

    /// <summary>The stored alerts, newest first.</summary>
    public class SecretsLog
    {
        public List<SecretsAlert> Alerts { get; set; } = new List<SecretsAlert>();
    }
}
