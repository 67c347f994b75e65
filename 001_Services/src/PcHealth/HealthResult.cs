/* One health rule's verdict: what was judged, its level and the pill text the card shows. */
using Services.Localization;

namespace Services.PcHealth
{
    public class HealthResult
    {
        public HealthResult(string name, HealthLevel level)
        {
            Name = name;
            Level = level;
            Pill = level == HealthLevel.None ? null : Loc.T("Tuneup.MyPc.Pill." + level);
        }

        public string Name { get; }
        public HealthLevel Level { get; }
        public string Pill { get; }

        /// <summary>Whether the reading asks for the user's attention.</summary>
        public bool Flagged => Level == HealthLevel.Warn || Level == HealthLevel.Bad || Level == HealthLevel.NeedsCare || Level == HealthLevel.Outdated;

        public static HealthResult Unknown(string name)
        {
            return new HealthResult(name, HealthLevel.Unknown);
        }
    }
}
