/*
 * Reads and writes the settings the optimizations suggest, by their key: Is tells whether a
 * setting already holds its recommended value, Apply writes a value (null deletes it, which puts
 * Windows' own default back). Registry can point every read and write at a copy of the hives.
 */
using System;
using System.Globalization;
using System.Linq;

namespace Services
{
    public static class OptionalTweaks
    {
        public static RealRegistry Registry { get; set; } = new RealRegistry();

        /// <summary>The setting under that key; null for an unknown key or an action.</summary>
        public static SystemOptimization.Setting Find(string key)
        {
            return key == null ? null : SystemOptimization.All().SelectMany(o => o.Settings).FirstOrDefault(s => s.Key == key && s.Run == null);
        }

        /// <summary>The value as stored now; null when it is missing or cannot be read.</summary>
        public static object Read(SystemOptimization.Setting s)
        {
            try { return Registry.GetValue(s.Hive, s.Path, s.Name); }
            catch (Exception) { return null; }
        }

        public static bool Is(string key)
        {
            var s = Find(key);
            return s != null && Same(Read(s), s.Want);
        }

        /// <summary>Writes value to the setting under key (null deletes it); false when the key is unknown or the write was refused.</summary>
        public static bool Apply(object key, object value)
        {
            var s = Find(key as string);
            if (s == null) return false;
            try
            {
                if (value == null) Registry.DeleteValue(s.Hive, s.Path, s.Name);
                else Registry.SetValue(s.Hive, s.Path, s.Name, value, s.Kind);
                return true;
            }
            catch (Exception) { return false; }
        }

        public static bool Same(object now, object want)
        {
            return now != null && Convert.ToString(now, CultureInfo.InvariantCulture) == Convert.ToString(want, CultureInfo.InvariantCulture);
        }
    }
}
