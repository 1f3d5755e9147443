/*
 * Models a circular arc by its start, a control point on the arc and its end, and measures it
 * through the circle that Circle.FromArc fits to the three points. Angle and Length work from the
 * chord and the radius, and Angle asks IsMajor which side of the chord the arc takes. IsMajor and
 * IsCounterClockwise first move the arc into a fixed pose through ChordLeveledArc, which chains
 * four steps that each return a new Arc. The steps center it on the origin, rotate the start to
 * angle zero, rotate again so the chord is horizontal, and then shift the chord onto the x-axis.
 */
using System;

namespace LannoDor.Core.Helpers.Geometries
{
    public class Arc
    {
        public Point Start;
        public Point Control;
        public Point End;

        public Arc(Point start, Point control, Point end)
        {
            Start = start;
            Control = control;
            End = end;
        }

        public Circle Circle()
        {
            return Geometries.Circle.FromArc(this);
        }

        public decimal Length()
        {
            // Arc length is the radius times the central angle in radians, so radius 2 with angle
            // π gives about 6.28.
            return Circle().Radius * Angle();
        }

        public static Point MidpointFromCircle(Circle circle, decimal arcAngle, decimal startAngle, bool isCounterClockwise)
        {
            // Half the arc angle is stepped from startAngle, forward when counterclockwise and
            // backward otherwise, which lands on the arc's middle.
            decimal angle = arcAngle / 2;
            var direction = isCounterClockwise ? 1 : -1;

            var x = (decimal)Math.Cos(decimal.ToDouble(startAngle + angle * direction)) * circle.Radius + circle.Center.X;
            var y = (decimal)Math.Sin(decimal.ToDouble(startAngle + angle * direction)) * circle.Radius + circle.Center.Y;

            return new Point(x, y);
        }

        public decimal Angle()
        {
            // Half the chord over the radius is the sine of half the central angle. Rounding to
            // eight places snaps values just past 1 to exactly 1, so Asin does not return NaN. For
            // example, a chord of 2 on radius 1 gives a = 1 and an angle of π.
            decimal a = new LineSegment(Start, End).Distance() / 2 / Circle().Radius;
            if (decimal.Round(1, 8) == decimal.Round(a, 8))
            {
                a = 1;
            }
            var angle = Math.Asin(decimal.ToDouble(a)) * 2;

            return (decimal)(IsMajor() ? 2 * Math.PI - angle : angle);
        }

        public bool IsMajor()
        {
            var arc = ChordLeveledArc();
            var y = arc.Circle().Center.Y;

            if (decimal.Round(0, 8) == decimal.Round(y, 8))
                return false;

            // With the chord on the x-axis, a center on the same side as the control point means
            // the arc covers more than half the circle. A center on the chord is a semicircle and
            // returns false above.
            return Math.Sign(decimal.ToDouble(y)) == Math.Sign(decimal.ToDouble(arc.Control.Y));
        }

        public bool IsCounterClockwise()
        {
            var arc = ChordLeveledArc();
            return arc.Control.Y > 0;
        }

        public Arc ChordLeveledArc()
        {
            return CenteredArc()
                .BaselinedArc()
                .LeveledArc()
                .BaselineChordLeveledArc();
        }

        public Arc CenteredArc()
        {
            var center = Circle().Center;
            return OffsetArc(-center.X, -center.Y);
        }

        public Arc BaselinedArc()
        {
            var startAngle = Circle().Center.AngleTo(Start);

            return RotatedArc(-startAngle);
        }

        public Arc LeveledArc()
        {
            var center = Circle().Center;
            var startAngle = center.AngleTo(Start);
            var endAngle = center.AngleTo(End);

            // Halves what is left of π after the start-to-end span, so both ends reach the same
            // height. For example, start 0 and end π/2 rotate by π/4, to π/4 and 3π/4.
            var rotation = Math.Sign(endAngle - startAngle) * ((Math.PI - Math.Abs(decimal.ToDouble(endAngle - startAngle))) / 2);

            return RotatedArc((decimal)rotation);
        }

        public Arc RotatedArc(decimal angle)
        {
            var radius = Circle().Radius;
            var center = Circle().Center;
            var startAngle = center.AngleTo(Start);
            var controlAngle = center.AngleTo(Control);
            var endAngle = center.AngleTo(End);
            // Points are rebuilt at the radius around the origin, not the old center, which is why
            // CenteredArc runs first in the chain.
            return new Arc(
                new Point(radius * (decimal)Math.Cos(decimal.ToDouble(startAngle + angle)),
                    radius * (decimal)Math.Sin(decimal.ToDouble(startAngle + angle))),
                new Point(radius * (decimal)Math.Cos(decimal.ToDouble(controlAngle + angle)),
                    radius * (decimal)Math.Sin(decimal.ToDouble(controlAngle + angle))),
                new Point(radius * (decimal)Math.Cos(decimal.ToDouble(endAngle + angle)), radius * (decimal)Math.Sin(decimal.ToDouble(endAngle + angle))));
        }

        public Arc BaselineChordLeveledArc()
        {
            // After leveling, start and end share a Y value, so this puts the chord on the x-axis.
            return OffsetArc(decimal.Zero, -Start.Y);
        }

        public Arc OffsetArc(decimal x, decimal y)
        {
            return new Arc(
                new Point(Start.X + x, Start.Y + y),
                new Point(Control.X + x, Control.Y + y),
                new Point(End.X + x, End.Y + y));
        }
    }
}
