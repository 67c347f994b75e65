/* One scheduled task of the startup screen: the task as read, the program it runs and its trust. */
using System;
using System.Collections.Generic;
using Services.TrustRating;

namespace Services
{
    public class StartupTask
    {
        /// <summary>A scheduled task as RealTaskSource reads it.</summary>
        public class Info
        {
            public string Name { get; set; }
            /// <summary>The task's full path in the library ("\Folder\Name").</summary>
            public string Path { get; set; }
            public string Author { get; set; }
            public bool Enabled { get; set; }
            /// <summary>Null when the task never ran.</summary>
            public DateTime? LastRun { get; set; }
            /// <summary>The first program the task starts, with its arguments.</summary>
            public string Program { get; set; }
            public string Arguments { get; set; }
            /// <summary>What starts it: "Logon", "Boot", "Daily", "Weekly", "Monthly", "Idle", "Time", "Event", other kinds by name.</summary>
            public List<string> Triggers { get; set; } = new List<string>();
        }

        public Info Task { get; set; }
        /// <summary>The signer of the program, null when it is not signed.</summary>
        public string Publisher { get; set; }
        public string Command { get; set; }
        public string Program { get; set; }
        public TrustLevel Trust { get; set; }
        public bool Enabled { get; set; }
        public bool IsOurs { get; set; }
    }
}
