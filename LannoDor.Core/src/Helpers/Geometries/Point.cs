/*
 * Immutable decimal coordinate pair. It can be scaled per axis, written as POINT WKT in the
 * invariant culture, and asked for the direction to another point.
 */
using System;

namespace LannoDor.Core.Helpers.Geometries
{
    public class Point : IWellknown
    {
        public decimal X { get; }

        public decimal Y { get; }

        public Point(decimal x, decimal y)
        {
            this.X = x;
            this.Y = y;
        }

        public IWellknown Scale(decimal x, decimal y)
        {
            return new Point(this.X * x, this.Y * y);
        }

        public string Wkt()
        {
            return FormattableString.Invariant($"POINT({this.X} {this.Y})");
        }

        public WellknownType GetWellknownType() => WellknownType.Point;
        
        public decimal AngleTo(Point point)
        {
            var dx = (double) (point.X - this.X);
            var dy = (double) (point.Y - this.Y);
            // Atan2 gives radians in (-π, π], measured from the positive x axis; from (0,0) to
            // (0,1) the result is about 1.5708.
            return (decimal) Math.Atan2(dy, dx);
        }
    }
}
