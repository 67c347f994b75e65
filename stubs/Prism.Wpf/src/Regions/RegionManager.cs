/*
 * Stand-in for the Prism.Wpf package (Prism.Regions.IRegionManager and RegionManager), written
 * from its callers: the regions by name, and navigation of a named region to a view. A
 * ContentControl becomes a region by setting the attached RegionName on it; the region is added to
 * the region manager the service locator resolves (the one the bootstrapper registered).
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Practices.ServiceLocation;

namespace Prism.Regions
{
    public interface IRegionCollection : IEnumerable<IRegion>
    {
        IRegion this[string regionName] { get; }

        void Add(IRegion region);
    }

    public interface IRegionManager
    {
        IRegionCollection Regions { get; }

        void RequestNavigate(string regionName, Uri source, Action<NavigationResult> navigationCallback, NavigationParameters navigationParameters);
    }

    public class RegionManager : IRegionManager
    {
        public static readonly DependencyProperty RegionNameProperty = DependencyProperty.RegisterAttached(
            "RegionName", typeof(string), typeof(RegionManager), new PropertyMetadata(null, OnRegionNameChanged));

        public static void SetRegionName(DependencyObject regionTarget, string regionName)
        {
            regionTarget.SetValue(RegionNameProperty, regionName);
        }

        public static string GetRegionName(DependencyObject regionTarget)
        {
            return (string)regionTarget.GetValue(RegionNameProperty);
        }

        private static void OnRegionNameChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var host = d as ContentControl;
            if (host == null)
                throw new InvalidOperationException("A region host must be a ContentControl.");

            ServiceLocator.Current.GetInstance<IRegionManager>().Regions.Add(new Region((string)e.NewValue, host));
        }

        public IRegionCollection Regions { get; } = new RegionCollection();

        public void RequestNavigate(string regionName, Uri source, Action<NavigationResult> navigationCallback, NavigationParameters navigationParameters)
        {
            Regions[regionName].RequestNavigate(source, navigationCallback, navigationParameters);
        }

        private class RegionCollection : IRegionCollection
        {
            private readonly List<IRegion> _regions = new List<IRegion>();

            public IRegion this[string regionName]
            {
                get
                {
                    var region = _regions.FirstOrDefault(r => r.Name == regionName);
                    if (region == null)
                        throw new KeyNotFoundException("No region is named " + regionName + ".");
                    return region;
                }
            }

            public void Add(IRegion region)
            {
                if (_regions.Any(r => r.Name == region.Name))
                    throw new ArgumentException("A region named " + region.Name + " already exists.");
                _regions.Add(region);
            }

            public IEnumerator<IRegion> GetEnumerator()
            {
                return _regions.ToList().GetEnumerator();
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }
        }
    }
}
