/*
 * Raised once a Pro code has been activated on this PC, so the parts that set up Pro (the Pro
 * defaults) can run.
 */
using System;

namespace Services.Utils
{
    public static class ActivationEvents
    {
        public static event Action ProActivated;

        public static void RaiseProActivated()
        {
            ProActivated?.Invoke();
        }
    }
}
