/*
 * The licence server's list of the computers a subscription is activated on: whether the read
 * worked (Ok) or what the server said instead (Result, e.g. "try_later"), the account e-mail, the
 * number of seats, and one row per computer.
 */
using System.Collections.Generic;

namespace Services.Utils
{
    public class ComputersAnswer
    {
        public bool Ok { get; set; }
        public string Result { get; set; }
        public string Email { get; set; }
        /// <summary>Seats the subscription has; null when the server did not say.</summary>
        public int? Total { get; set; }
        public List<SubscriptionComputer> Computers { get; set; } = new List<SubscriptionComputer>();
    }
}
