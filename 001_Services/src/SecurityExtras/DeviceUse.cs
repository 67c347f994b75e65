/* One app's use of the camera or the microphone as Windows records it: the app (a path, or a Store package), the device, when it last started, whether it is using it now, its consent and trust. */
using System;
using Services.TrustRating;

namespace Services.SecurityExtras
{
    public class DeviceUse
    {
        public string App { get; set; }
        /// <summary>"Camera" or "Microphone".</summary>
        public string Device { get; set; }
        public bool Packaged { get; set; }
        public DateTime? LastStart { get; set; }
        public bool InUse { get; set; }
        public bool NoLongerInstalled { get; set; }
        /// <summary>"Allow" or "Deny", as the consent store keeps it.</summary>
        public string Consent { get; set; }
        public TrustLevel Trust { get; set; }
        /// <summary>The consent store key of this app and device ("HKEY_CURRENT_USER\...").</summary>
        public string KeyPath { get; set; }
    }
}
