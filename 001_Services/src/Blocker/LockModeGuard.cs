/* Lock Mode: while on, the blocker asks about every program it has not been told to allow. */
using System;
using System.IO;
using Services.Admin;

namespace Services.Blocker
{
    public class LockModeGuard
    {
        public class State
        {
            public bool On { get; set; }
            public DateTime ChangedUtc { get; set; }
            public string Reason { get; set; }
        }

        public string File { get; } = Path.Combine(ProtectionHost.DataRoot, "Blocker", "lockmode.json");

        public State Load() => ProtectionHost.ReadJson<State>(File) ?? new State();

        public void TurnOn() => ProtectionHost.WriteJson(File, new State { On = true, ChangedUtc = DateTime.UtcNow });

        public void TurnOff(string reason) => ProtectionHost.WriteJson(File, new State { On = false, ChangedUtc = DateTime.UtcNow, Reason = reason });
    }
}
