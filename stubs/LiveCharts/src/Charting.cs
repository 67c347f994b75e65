/*
 * Stand-in for the LiveCharts package (Charting and SeriesOrientation), written from the
 * hardware-monitor view models: Charting.For registers the mapper for a point type as a whole,
 * so every chart of that type uses it.
 */
using System;
using System.Collections.Generic;

namespace LiveCharts
{
    public enum SeriesOrientation
    {
        All,
        Horizontal,
        Vertical
    }

    public static class Charting
    {
        private static readonly Dictionary<Type, Dictionary<SeriesOrientation, object>> Configurations =
            new Dictionary<Type, Dictionary<SeriesOrientation, object>>();

        public static void For<T>(object config, SeriesOrientation orientation = SeriesOrientation.All)
        {
            lock (Configurations)
            {
                Dictionary<SeriesOrientation, object> byOrientation;
                if (!Configurations.TryGetValue(typeof(T), out byOrientation))
                    Configurations[typeof(T)] = byOrientation = new Dictionary<SeriesOrientation, object>();
                byOrientation[orientation] = config;
            }
        }
    }
}
