/*
 * Plain data holder for a subscription reply: response text, link, computer counts and expiry
 * time.
 */
using System;

namespace Services.Models
{
    public class SubscriptionDetails
    {
        public string Response { get; set; }

        public string Link { get; set; }
        
        public int Computers { get; set; }

        public int Computers_Total { get; set; }

        public DateTime Expiration_Time { get; set; }
    }
}
