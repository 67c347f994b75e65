/* The decoy secret files the Secrets Guard placed (kept in SecretsGuard\decoys.json under the hosts' data folder); reading one marks the reader as a thief. */
using System.Collections.Generic;
using System.IO;
using Services.Admin;

namespace Services.SecretsGuard
{
    public static class SecretDecoys
    {
        public class Decoy
        {
            public string Kind { get; set; }
            public string Path { get; set; }
        }

        static string File => Path.Combine(ProtectionHost.DataRoot, "SecretsGuard", "decoys.json");

        public static List<Decoy> Load() => ProtectionHost.ReadJson<List<Decoy>>(File) ?? new List<Decoy>();
    }
}
