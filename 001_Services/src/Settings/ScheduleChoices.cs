/* The choice lists of the scheduled-scan card: start day, time of day (every half hour) and
   interval, and the conversions between the stored hour/minute/AM-PM and minutes after
   midnight. Missed-run actions are the ScheduledTaskMissedAction ints (RunAtNextLogon 2,
   SkipWaitForNextScheduledTime 1, as the older start read "2" as a missed run to remind of). */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Services.Settings
{
    public class ScheduleChoices
    {
        public const int RunAtNextLogon = 2;
        public const int SkipWaitForNextScheduledTime = 1;

        public const int StartDays = 7;
        public static readonly int[] Intervals = { 1, 2, 3, 7, 14, 30 };

        public class Choice<T>
        {
            public Choice(T value, string label)
            {
                Value = value;
                Label = label;
            }

            public T Value { get; }
            public string Label { get; }

            public override string ToString() { return Label; }
        }

        /// <summary>A stored start before today starts today.</summary>
        public static DateTime StartFor(DateTime today, DateTime saved)
        {
            return saved.Date < today.Date ? today.Date : saved.Date;
        }

        /// <summary>Today and the next six days, plus the stored start when it lies later.</summary>
        public static List<Choice<DateTime>> StartChoices(DateTime today, DateTime saved, CultureInfo culture)
        {
            var days = Enumerable.Range(0, StartDays).Select(i => today.Date.AddDays(i)).ToList();
            var start = StartFor(today, saved);
            if (!days.Contains(start))
                days.Add(start);
            return days.Select(d => new Choice<DateTime>(d, d.ToString("dddd, MMMM d", culture))).ToList();
        }

        public static int ToMinutes(int hour, int minute, string ampm)
        {
            int h = ((hour % 12) + 12) % 12;
            if (String.Equals(ampm, "PM", StringComparison.OrdinalIgnoreCase))
                h += 12;
            return h * 60 + Math.Max(0, Math.Min(59, minute));
        }

        public static Tuple<int, int, string> FromMinutes(int minutes)
        {
            minutes = ((minutes % 1440) + 1440) % 1440;
            int h = minutes / 60;
            int hour12 = h % 12 == 0 ? 12 : h % 12;
            return Tuple.Create(hour12, minutes % 60, h < 12 ? "AM" : "PM");
        }

        /// <summary>Every half hour of the day, plus the stored time when it is off that grid.</summary>
        public static List<Choice<int>> TimeChoices(int atMinutes, CultureInfo culture)
        {
            var times = Enumerable.Range(0, 48).Select(i => i * 30).ToList();
            if (!times.Contains(atMinutes) && atMinutes >= 0 && atMinutes < 1440)
            {
                times.Add(atMinutes);
                times.Sort();
            }
            return times.Select(m => new Choice<int>(m, DateTime.Today.AddMinutes(m).ToString("t", culture))).ToList();
        }

        /// <summary>The usual intervals in days, plus the stored one when it is not among them.</summary>
        public static List<Choice<int>> IntervalChoices(int saved)
        {
            var days = Intervals.ToList();
            if (saved >= 1 && !days.Contains(saved))
            {
                days.Add(saved);
                days.Sort();
            }
            return days.Select(d => new Choice<int>(d, d == 1 ? "Every day" : d == 7 ? "Every week" : "Every " + d + " days")).ToList();
        }

        public static bool RunsAfterStartup(int missedAction)
        {
            return missedAction != SkipWaitForNextScheduledTime;
        }

        public static int MissedAction(bool runMissed)
        {
            return runMissed ? RunAtNextLogon : SkipWaitForNextScheduledTime;
        }
    }
}
