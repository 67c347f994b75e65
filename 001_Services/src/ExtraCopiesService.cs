/*
 * The programs running extra copies that closing them may free, each with the memory its
 * extra copies take (its share of the program's measured memory).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Services.BackgroundApps;
using Services.TrustRating;

namespace Services
{
    public class ExtraCopiesService
    {
        /// <summary>A program running extra copies, named for the list, with the bytes its extra copies take.</summary>
        public class ExtraCopy : BackgroundApp
        {
            public string Area { get; set; }
            public double Size { get; set; }
        }

        private readonly Func<List<BackgroundApp>> _list;

        public ExtraCopiesService() : this(() => TrustRatingService.CachedOnly(() => new BackgroundAppsService().ListMeasured(false))) { }

        public ExtraCopiesService(Func<List<BackgroundApp>> list)
        {
            _list = list;
        }

        public List<ExtraCopy> SafeToRemove()
        {
            return ExtraCopiesRules.Find(_list(), p => TrustRatingService.GetTrustRating(p)?.Publisher)
                .Select(a => new ExtraCopy
                {
                    Name = a.Name, ExePath = a.ExePath, Pids = a.Pids, Instances = a.Instances, Leftovers = a.Leftovers,
                    MemoryMB = a.MemoryMB, Sleeping = a.Sleeping, RunningSince = a.RunningSince, IsBrowser = a.IsBrowser,
                    NeverTouch = a.NeverTouch, Status = a.Status, LeftoverPids = a.LeftoverPids,
                    Area = a.Name,
                    Size = a.Instances > 0 ? a.MemoryMB * 1024.0 * 1024.0 * ExtraCopiesRules.Extra(a) / a.Instances : 0,
                })
                .ToList();
        }
    }
}
