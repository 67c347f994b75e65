/*
 * What an optimization would change, one line per setting: the key, the text shown, whether the
 * change is still to be made (Effective), the value it holds now (Was, to put back) and Remove,
 * which makes the change. An action line (IsAction) has nothing to put back.
 */
using System.Collections.Generic;
using System.Linq;

namespace Services
{
    public static class ScreenChanges
    {
        public class Line
        {
            public string Key { get; set; }
            public string Value { get; set; }
            public bool Effective { get; set; }
            public bool IsAction { get; set; }
            public object Was { get; set; }
            public System.Action Remove { get; set; }
        }

        public static IEnumerable<Line> Lines(SystemOptimization o)
        {
            return o.Settings.Select(s =>
            {
                if (s.Run != null) return new Line { Key = s.Key, Value = s.Text, Effective = true, IsAction = true, Remove = () => s.Run() };
                var now = OptionalTweaks.Read(s);
                return new Line { Key = s.Key, Value = s.Text, Effective = !OptionalTweaks.Same(now, s.Want), Was = now,
                                  Remove = () => OptionalTweaks.Apply(s.Key, s.Want) };
            }).ToList();
        }
    }
}
