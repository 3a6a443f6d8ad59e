/*
 * Converts pixel coordinates into fractions of a surface's width and height, then packs them with
 * an event type into a dictionary keyed "type", "x" and "y".
 */
using System;
using System.Collections.Generic;

namespace EllaRel.Windows
{
    public static class InputGeometry
    {
        public static double Normalize(double coordinate, double size)
        {
            // A non-positive size yields 0; otherwise the ratio is clamped to 0..1, so 150 over
            // 100 gives 1 and -5 over 100 gives 0.
            return size <= 0 ? 0 : Math.Max(0, Math.Min(1, coordinate / size));
        }

        public static Dictionary<string, object> Pointer(
            string type,
            double x,
            double y,
            double width,
            double height)
        {
            return new Dictionary<string, object>
            {
                {"type", type},
                {"x", Normalize(x, width)},
                {"y", Normalize(y, height)}
            };
        }
    }
}
