/*
 * Stand-in for the LiveCharts package (ChartValues<T>), written from the hardware-monitor view
 * models: an observable list of chart points that the view models fill, trim and look up.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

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
    }
}
