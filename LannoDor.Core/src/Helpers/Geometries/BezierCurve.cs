/*
 * Represents cubic Bezier segments and converts circular arcs into them. FromLineStrings walks a
 * mixed list of line strings and replaces each CircularCurve with Beziers. Each arc is rebuilt
 * through Arc and Circle, then Reduce halves it recursively until every piece is below a fixed
 * angle. FromCircleAndPoints then turns each piece into a four-point curve: start, two control
 * points on the tangents, and end. Scaling returns a new curve and leaves this one unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LannoDor.Core.Helpers.Geometries
{
    public class BezierCurve : ILineString
    {
        public string DrawableType = "beziercurve";
        public List<Point> Points = [];

        /// <summary>
        /// The output keeps the input order, and other line strings pass through as the same
        /// objects.
        /// </summary>
        public static List<ILineString> FromLineStrings(List<ILineString> input)
        {
            var lineStrings = new List<ILineString>();
            input.ForEach(lineString =>
            {
                // This is an exact type match, so a subclass of CircularCurve is passed through
                // unconverted.
                if (lineString.GetType() == typeof(CircularCurve))
                {
                    lineStrings.AddRange([..FromCircularCurve((CircularCurve) lineString)]);
                }
                else
                {
                    lineStrings.Add(lineString);
                }
            });
            return lineStrings;
        }

        private static List<BezierCurve> FromCircularCurve(CircularCurve circularCurve)
        {
            // Only the first three points (start, control, end) are read. Fewer than three throws
            // from the list indexer.
            var points = circularCurve.GetPoints();
            var arc = new Arc(points[0], points[1], points[2]);
            var circle = arc.Circle();
            // Arcs whose angle is at or above 1.570796326794895 are split before any curve is
            // fitted.
            return Reduce(circle, arc.Angle(), 1.570796326794895M, arc.Start, arc.End, arc.IsCounterClockwise());
        }

        /// <summary>
        /// Returns the Beziers in order from start to end. For example, an arc angle of 4.0 is
        /// halved to two pieces of 2.0, each still too wide, so each is halved again, giving four
        /// curves of 1.0.
        /// </summary>
        private static List<BezierCurve> Reduce(Circle circle, decimal arcAngle, decimal maxAngle, Point start,
            Point end, bool isCounterClockwise)
        {
            if (arcAngle < maxAngle)
                return [FromCircleAndPoints(circle, arcAngle, start, end)];

            // The split point is taken on the circle itself, measured from start's angle around
            // the centre and in the arc's direction, so both halves stay on the same circle.
            var mid = Arc.MidpointFromCircle(circle, arcAngle, circle.Center.AngleTo(start), isCounterClockwise);

            var beziersOfFirstHalfOfArc = Reduce(circle, arcAngle / 2, maxAngle, start, mid, isCounterClockwise);
            var beziersOfSecondHalfOfArc = Reduce(circle, arcAngle / 2, maxAngle, mid, end, isCounterClockwise);

            return beziersOfFirstHalfOfArc.Concat(beziersOfSecondHalfOfArc).ToList();
        }

        private static BezierCurve FromCircleAndPoints(Circle circle, decimal arcAngle, Point start, Point end)
        {
            // The InverseSlope of each radius segment is used as the tangent direction at that
            // endpoint. The two tangent lines meet at tangentIntersectPoint, which decides which
            // way each handle points.
            var startSlopeOfTangentLine = new LineSegment(circle.Center, start).InverseSlope();
            var endSlopeOfTangentLine = new LineSegment(circle.Center, end).InverseSlope();
            var tangentIntersectPoint =
                LineSegment.GetIntersectPoint(start, startSlopeOfTangentLine, end, endSlopeOfTangentLine);

            // Because this is 2π divided by the arc angle, the Tan argument below reduces to
            // arcAngle/4. The handle length is therefore 4/3 · tan(arcAngle/4) · radius.
            var arcAngleInRadians = 2 * Math.PI / decimal.ToDouble(arcAngle);
            var handleLength = 1.3333333333333333333333333333M *
                               (decimal) Math.Tan(Math.PI / (2 * arcAngleInRadians)) *
                               circle.Radius;

            // Each handle offset is (1, m) scaled by handleLength / sqrt(1 + m²), which has length
            // handleLength along a slope of m. For example, m = 0 gives an offset of
            // (handleLength, 0).
            var firstHandleFirstPointXCalculation =
                start.X + handleLength * (decimal) Math.Sqrt(1.0 / (1.0 + Math.Pow(
                    decimal.ToDouble(startSlopeOfTangentLine), 2)));
            var firstHandleFirstPointYCalculation =
                start.Y + handleLength * startSlopeOfTangentLine * (decimal) Math.Sqrt(1.0 / (1.0 + Math.Pow(
                    decimal.ToDouble(startSlopeOfTangentLine), 2)));
            var firstHandleFirstPoint =
                new Point(firstHandleFirstPointXCalculation, firstHandleFirstPointYCalculation);

            var firstHandleLastPointXCalculation =
                start.X - handleLength * (decimal) Math.Sqrt(1.0 / (1.0 + Math.Pow(
                    decimal.ToDouble(startSlopeOfTangentLine), 2)));
            var firstHandleLastPointYCalculation =
                start.Y - handleLength * startSlopeOfTangentLine * (decimal) Math.Sqrt(1.0 / (1.0 + Math.Pow(
                    decimal.ToDouble(startSlopeOfTangentLine), 2)));
            var firstHandleLastPoint = new Point(firstHandleLastPointXCalculation, firstHandleLastPointYCalculation);

            // Of the two candidates on either side of start, the one that IsPointWithinBounds
            // accepts for the segment toward the tangent intersection is kept; otherwise the
            // opposite one is used.
            var firstControlPoint = new LineSegment(tangentIntersectPoint, start).IsPointWithinBounds(firstHandleFirstPoint)
                ? firstHandleFirstPoint
                : firstHandleLastPoint;

            var lastHandleFirstPointXCalculation = end.X +
                                                   handleLength * (decimal) Math.Sqrt(1.0 / (1.0 + Math.Pow(
                                                       decimal.ToDouble(endSlopeOfTangentLine), 2)));
            var lastHandleFirstPointYCalculation =
                end.Y + handleLength * endSlopeOfTangentLine * (decimal) Math.Sqrt(1.0 / (1.0 + Math.Pow(
                            decimal.ToDouble(endSlopeOfTangentLine),
                            2)));
            var lastHandleFirstPoint =
                new Point(lastHandleFirstPointXCalculation, lastHandleFirstPointYCalculation);

            var lastHandleLastPointXCalculation =
                end.X - handleLength * (decimal) Math.Sqrt(1.0 / (1.0 + Math.Pow(
                    decimal.ToDouble(endSlopeOfTangentLine), 2)));
            var lastHandleLastPointYCalculation =
                end.Y - handleLength * endSlopeOfTangentLine * (decimal) Math.Sqrt(1.0 / (1.0 + Math.Pow(
                            decimal.ToDouble(endSlopeOfTangentLine),
                            2)));
            var lastHandleLastPoint = new Point(lastHandleLastPointXCalculation, lastHandleLastPointYCalculation);

            // The end handle is chosen the same way, against the segment from the tangent
            // intersection to end.
            var lastControlPoint = new LineSegment(tangentIntersectPoint, end).IsPointWithinBounds(lastHandleFirstPoint)
                ? lastHandleFirstPoint
                : lastHandleLastPoint;

            return new BezierCurve
            {
                Points = [start, firstControlPoint, lastControlPoint, end]
            };
        }

        public List<Point> GetPoints()
        {
            return Points;
        }

        public IWellknown Scale(decimal x, decimal y)
        {
            return new BezierCurve
            {
                Points = GetPoints().Select(p => p.Scale(x, y) as Point).ToList()
            };
        }

        public string Wkt()
        {
            return $"BEZIERCURVE({Points.Wkt()})";
        }

        public WellknownType GetWellknownType()
        {
            return WellknownType.BezierCurve;
        }
    }
}
