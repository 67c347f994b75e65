/*
 * Stand-in for the LiveCharts package (ChartValues<T>), written from the hardware-monitor view
 * models: an observable list of chart points that the view models fill, trim and look up, and that
 * maps each point to its chart coordinates through the mapper registered for T with Charting.For.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using LiveCharts.Configurations;

namespace LiveCharts
{
    public class ChartValues<T> : ObservableCollection<T>
    {
        public ChartValues()
        {
        }

        public ChartValues(IEnumerable<T> collection)
            : base(collection)
        {
        }

        /// <summary>The (X, Y) of each value, in order, as the registered mapper gives them.</summary>
        public IEnumerable<ChartPoint> GetPoints()
        {
            var mapper = Charting.GetConfig<T>() as CartesianMapper<T>;
            if (mapper == null)
                throw new InvalidOperationException("No mapper is registered for " + typeof(T).Name + "; call Charting.For first.");

            return this.Select((value, index) => mapper.Map(value, index)).ToList();
        }
    }

    public struct ChartPoint
    {
        public ChartPoint(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; }

        public double Y { get; }
    }
}
