/* A question the blocker asks the user about one program: written by the service, read by the alert. */
using System;
using System.Collections.Generic;

namespace Services.Blocker
{
    public class BlockerAlertRequest
    {
        public string Id { get; set; }
        public string Path { get; set; }
        public string Reason { get; set; }
        public string Detection { get; set; }
        public List<string> Flags { get; set; } = new List<string>();
        public string Md5 { get; set; }
        public string Sha256 { get; set; }
        public int Pid { get; set; }
        public DateTime WhenUtc { get; set; }
    }
}
