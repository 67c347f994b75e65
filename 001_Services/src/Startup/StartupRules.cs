/*
 * The rules the start applies: what a second launch makes of a copy that is already running, how a
 * window that lies off every screen is brought back, and the message shown when a file the program
 * needs is missing, damaged or blocked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Services.Localization;

namespace Services.Startup
{
    public static class StartupRules
    {
        public enum OtherInstance { None, Starting, Alive, Stuck }

        /// <summary>A copy without a window this long after its start counts as stuck.</summary>
        public static TimeSpan StuckStartAfter { get; } = TimeSpan.FromSeconds(30);

        public static OtherInstance ClassifyOtherInstance(bool found, bool delivered, bool hasWindow, bool responds, TimeSpan age)
        {
            if (!found) return OtherInstance.None;
            if (hasWindow) return responds ? OtherInstance.Alive : OtherInstance.Stuck;
            // No window yet: a copy that took the hand-over is alive, a young one is still starting.
            if (delivered) return OtherInstance.Alive;
            return age < StuckStartAfter ? OtherInstance.Starting : OtherInstance.Stuck;
        }

        /// <summary>A screen-space rectangle in DIPs.</summary>
        public class Box
        {
            public Box(double x, double y, double w, double h) { X = x; Y = y; W = w; H = h; }
            public double X { get; }
            public double Y { get; }
            public double W { get; }
            public double H { get; }
            public override string ToString() { return $"{X:0},{Y:0} {W:0}x{H:0}"; }
        }

        /// <summary>
        /// Fits the window into the working area it overlaps most (the first one when it overlaps
        /// none): it shrinks to the area's size and moves inside it. A window that fits comes back
        /// unchanged.
        /// </summary>
        public static Box ClampToWorkArea(Box win, List<Box> screens)
        {
            if (win == null || screens == null || screens.Count == 0) return win;
            var area = screens.OrderByDescending(s => Overlap(win, s)).First();
            if (Overlap(win, area) <= 0) area = screens[0];
            double w = Math.Min(win.W, area.W), h = Math.Min(win.H, area.H);
            double x = Math.Max(area.X, Math.Min(win.X, area.X + area.W - w));
            double y = Math.Max(area.Y, Math.Min(win.Y, area.Y + area.H - h));
            return new Box(x, y, w, h);
        }

        private static double Overlap(Box a, Box b)
        {
            double w = Math.Min(a.X + a.W, b.X + b.W) - Math.Max(a.X, b.X);
            double h = Math.Min(a.Y + a.H, b.Y + b.H) - Math.Max(a.Y, b.Y);
            return w > 0 && h > 0 ? w * h : 0;
        }

        /// <summary>
        /// The message for a start that failed because a file is missing, damaged or blocked
        /// (also when that is the inner cause); null for any other failure.
        /// </summary>
        public static string MissingFileMessage(Exception ex)
        {
            for (var e = ex; e != null; e = e.InnerException)
            {
                if (e is FileNotFoundException || e is FileLoadException || e is BadImageFormatException || e is DllNotFoundException)
                    return Loc.F("Startup.MissingFile", e.Message);
            }
            return null;
        }
    }
}
