/*
 * Computes the two back corners of an arrowhead at the tip end of a tail-to-tip segment, working
 * on double tuples rather than Point.
 */
using System;

namespace LannoDor.Core.Helpers.Geometries
{
    public static class ArrowHeadHelper
    {
        public const double DefaultAngleDegrees = 28.0;

        public static ((double X, double Y) left, (double X, double Y) right) WingPoints(
            (double X, double Y) tip, (double X, double Y) tail, double length, double angleDegrees = DefaultAngleDegrees)
        {
            double dx = tip.X - tail.X;
            double dy = tip.Y - tail.Y;
            // A zero-length shaft has no direction, so both wings collapse onto the tip.
            if (dx == 0 && dy == 0)
                return (tip, tip);
            double angle = Math.Atan2(dy, dx);
            double spread = angleDegrees * Math.PI / 180.0;
            // Each wing sits length back from the tip, turned by the spread to either side of the
            // shaft. For example, tail (0,0), tip (10,0), length 5 and 28° give left ≈ (5.59,
            // 2.35) and right ≈ (5.59, -2.35).
            var left  = (tip.X - length * Math.Cos(angle - spread),
                         tip.Y - length * Math.Sin(angle - spread));
            var right = (tip.X - length * Math.Cos(angle + spread),
                         tip.Y - length * Math.Sin(angle + spread));
            return (left, right);
        }
    }
}
