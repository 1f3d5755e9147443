/*
 * Holds a centre and radius, and finds the circle through the three points of an Arc. FromArc
 * intersects the perpendicular bisectors of the chords start–control and control–end. The radius
 * is the distance from start to that centre.
 */
using System;

namespace LannoDor.Core.Helpers.Geometries
{
    public class Circle(Point center, decimal radius)
    {
        public Point Center = center;

        public decimal Radius = radius;

        public static Circle FromArc(Arc arc)
        {
            var start = arc.Start;
            var control = arc.Control;
            var end = arc.End;

            var deltaStartControlY = control.Y - start.Y;
            var deltaStartControlX = control.X - start.X;
            var deltaControlEndY = end.Y - control.Y;
            var deltaControlEndX = end.X - control.X;

            decimal slopeOfStartControlLine;
            decimal slopeOfControlEndLine;

            // These stand in for the slopes of vertical and horizontal chords so that the general
            // formula never divides by an exact zero slope.
            var minimumValue = 0.0000000001M;
            var maximumValue = new decimal(9999999999);

            var startControlIsVertical = decimal.Zero == deltaStartControlX;
            var controlEndIsVertical = decimal.Zero == deltaControlEndX;

            var controlStartIsHorizontal = decimal.Zero == deltaStartControlY;
            var controlEndIsHorizontal = decimal.Zero == deltaControlEndY;

            if (startControlIsVertical)
            {
                slopeOfStartControlLine = maximumValue;
                // A vertical chord going downward gets the negative large slope, which keeps the
                // sign of its direction.
                if (Math.Sign(deltaStartControlY) == -1) slopeOfStartControlLine *= decimal.MinusOne;
            }
            else
            {
                slopeOfStartControlLine = controlStartIsHorizontal
                    ? minimumValue
                    : (control.Y - start.Y) / deltaStartControlX;
            }

            if (controlEndIsVertical)
            {
                slopeOfControlEndLine = maximumValue;
                if (Math.Sign(deltaControlEndY) == -1) slopeOfControlEndLine *= decimal.MinusOne;
            }
            else
            {
                slopeOfControlEndLine = controlEndIsHorizontal
                    ? minimumValue
                    : (end.Y - control.Y) / deltaControlEndX;
            }

            decimal x;
            decimal y;
            Point center;

            // Here the centre is the x-midpoint of the first chord and the y-midpoint of the
            // second. The slopes in the x expression cancel. For example, (0,0), (2,0), (2,2) give
            // centre (1,1).
            if (controlStartIsHorizontal && controlEndIsVertical)
            {
                x = slopeOfControlEndLine * (start.X + control.X) / (2 * slopeOfControlEndLine);
                y = (control.Y + end.Y) / 2;
                center = new Point(x, y);
                return new Circle(center, new LineSegment(start, center).Distance());
            }

            // Here the centre is the x-midpoint of the second chord and the y-midpoint of the
            // first.
            if (startControlIsVertical && controlEndIsHorizontal)
            {
                x = (control.X + end.X) / 2;
                y = (start.Y + control.Y) / 2;
                center = new Point(x, y);
                return new Circle(center, new LineSegment(start, center).Distance());
            }

            // This is the intersection of the two chord bisectors. For example, start (0,1),
            // control (1,0), end (0,-1) give slopes -1 and 1, x = (-2 + 1 + 1) / 4 = 0, y = 0, and
            // radius 1. Equal slopes give a zero denominator, and decimal division then throws
            // DivideByZeroException.
            x = (slopeOfStartControlLine * slopeOfControlEndLine * (start.Y - end.Y) +
                 slopeOfControlEndLine * (start.X + control.X) -
                 slopeOfStartControlLine * (control.X + end.X)) /
                (2 * (slopeOfControlEndLine - slopeOfStartControlLine));
            // The first chord's bisector passes through its midpoint with slope
            // -1/slopeOfStartControlLine.
            y = (x - (start.X + control.X) / 2) * decimal.MinusOne / slopeOfStartControlLine + (start.Y + control.Y) / 2;
            center = new Point(x, y);

            return new Circle(center, new LineSegment(start, center).Distance());
        }
    }
}
