/* The titles and "how to undo" lines a Rescue Center record is written with, in the language of the moment. */
using Services.Localization;

namespace Services.Rescue
{
    public static class RescueTitle
    {
        public static string Of(string key)
        {
            return Loc.T(key);
        }

        public static string Plural(string key, int count)
        {
            return Loc.P(key, count);
        }
    }
}
