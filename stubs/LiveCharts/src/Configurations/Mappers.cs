/*
 * Stand-in for the LiveCharts package (LiveCharts.Configurations Mappers and CartesianMapper<T>),
 * written from the hardware-monitor view models: Mappers.Xy starts a mapper, and X and Y set the
 * functions that read a point's coordinates from a value (for example its time in ticks and its
 * usage).
 */
using System;

namespace LiveCharts.Configurations
{
    public static class Mappers
    {
        public static CartesianMapper<T> Xy<T>()
        {
            return new CartesianMapper<T>();
        }
    }

    public class CartesianMapper<T>
    {
        private Func<T, int, double> _x = (value, index) => index;
        private Func<T, int, double> _y = (value, index) => index;

        public CartesianMapper<T> X(Func<T, double> predicate)
        {
            _x = (value, index) => predicate(value);
            return this;
        }

        public CartesianMapper<T> Y(Func<T, double> predicate)
        {
            _y = (value, index) => predicate(value);
            return this;
        }
    }
}
