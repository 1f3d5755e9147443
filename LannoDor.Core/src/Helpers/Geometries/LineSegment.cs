/*
 * Two-point segment with decimal helpers for slope, perpendicular slope and length, plus a static
 * solver for where two lines meet and an inclusive bounding-box test.
 */
using System;

namespace LannoDor.Core.Helpers.Geometries
{
    public class LineSegment
    {
        public Point P0;
        public Point P1;
        
        /// <summary>
        /// Used in place of a zero denominator, so a vertical segment, or a perpendicular to a
        /// horizontal one, gets a very large slope instead of a division by zero.
        /// </summary>
        private readonly decimal _almostZero = 0.00000000000000000001m;

        public LineSegment(Point p0, Point p1)
        {
            this.P0 = p0;
            this.P1 = p1;
        }

        public decimal Slope()
        {
            var dyp0p1 = P1.Y-P0.Y;
            var delxp0p1 = P1.X-P0.X;

            if (0 == delxp0p1)
            {
                delxp0p1 = this._almostZero;
            }

            return dyp0p1 / delxp0p1;
        }

        /// <summary>
        /// Example: for the segment (0,0)-(2,4) the slope is 2 and the inverse slope is -0.5.
        /// </summary>
        public decimal InverseSlope()
        {
            var m = Slope();
            if (0 == m)
            {
                m = this._almostZero;
            }

            return -1 / m;
        }

        public decimal Distance()
        {
            var difX = (double) (P1.X - P0.X);
            var difY = (double) (P1.Y - P0.Y);
            return (decimal) Math.Sqrt(Math.Pow(difX, 2) + Math.Pow(difY, 2));
        }

        /// <summary>
        /// Intersects two infinite lines, each given as a point and a slope. Equal slopes make the
        /// denominator zero, and decimal division then throws DivideByZeroException. Example: (0,0)
        /// with slope 1 and (0,2) with slope -1 give x = 2 / 2 = 1 and y = 1, so the result is
        /// (1,1).
        /// </summary>
        public static Point GetIntersectPoint(Point p0, decimal slope0, Point p1, decimal slope1)
        {
            //simplified, solve for x using: (slope0 - slope1)x = -1 * slope1 * p1.X + p1.Y - p0.Y + slope0 * p0.X
            //if available solve for y using slope0(x - p0.X) + p0.Y

            var x = (-slope1 * p1.X + p1.Y - p0.Y + slope0 * p0.X) / (slope0 - slope1);
            var y = slope0 * ((-1 * slope1 * p1.X + p1.Y - p0.Y + slope0 * p0.X) / (slope0 - slope1) - p0.X) + p0.Y;
            return new Point(x, y);
        }

        /// <summary>
        /// Only checks the axis-aligned box spanned by the two ends, edges included; it does not
        /// check that p lies on the segment itself.
        /// </summary>
        public bool IsPointWithinBounds(Point p)
        {
            return p.X <= Math.Max(P0.X, P1.X) && p.X >= Math.Min(P0.X, P1.X)
                   && p.Y <= Math.Max(P0.Y, P1.Y) && p.Y >= Math.Min(P0.Y, P1.Y);
        }
    }
}
