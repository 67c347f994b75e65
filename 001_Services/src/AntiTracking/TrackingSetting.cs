/* One registry value a protection sets: where it lives, the value that means "protected", and what turning it off writes (nothing: the value is removed). */
namespace Services.AntiTracking
{
    public class TrackingSetting
    {
        /// <summary>"HKCU" or "HKLM".</summary>
        public string Root { get; set; }
        public string Key { get; set; }
        public string Name { get; set; }
        public object OnValue { get; set; }
        /// <summary>Written when the protection is turned off; null removes the value.</summary>
        public object OffValue { get; set; }
        /// <summary>The catalog id of the browser it is for; null for a Windows setting.</summary>
        public string Browser { get; set; }
    }
}
