/*
 * Places the text of a dimension line. CalculatePoints projects an offset point onto
 * perpendiculars through the two baseline ends and returns their midpoint.
 * CalculateDimensionLineTextPosition then moves from that midpoint by the text width and, in some
 * orientations, twice the text height. NearlyEqual with a 0.0001 tolerance decides when a line
 * counts as vertical or horizontal.
 */
using System;

namespace LannoDor.Core.Helpers.Geometries
{
    public static class GeometryHelper      
    {
        public static Point CalculateDimensionLineTextPosition(Point startPoint,
            Point endPoint, Point offsetPoint,
            double textWidth, double textHeight)
        {
            var rectanglePoints = CalculatePoints(new[] { startPoint, endPoint, offsetPoint });
            var x1 = rectanglePoints[0].X;
            var y1 = rectanglePoints[0].Y;
            var x2 = rectanglePoints[1].X;
            var y2 = rectanglePoints[1].Y;
            var x4 = rectanglePoints[3].X;
            var y4 = rectanglePoints[3].Y;
            var perpendicularPoint = rectanglePoints[5];
            var perpendicularPointX = perpendicularPoint.X;
            var perpendicularPointY = perpendicularPoint.Y;

            // Adding π turns the direction by half a turn. A baseline from (1,0) to (0,0) has
            // angle π and becomes 2π, the same direction as a baseline drawn from (0,0) to (1,0).
            var angle = Math.Atan2(Convert.ToDouble(y2 - y1), Convert.ToDouble(x2 - x1));
            if (angle is >= (Math.PI / 2) or <= (-Math.PI / 2))
            {
                angle += Math.PI;
            }

            // Starts at the midpoint of the offset line and steps back by the text width along the
            // baseline direction.
            var textPosition = TranslatePoint(perpendicularPoint, -textWidth, angle);

            // innerAngle is the direction from the baseline start to its projection on the offset
            // line.
            if (NearlyEqual(x1, x4, 0.0001M) || !NearlyEqual(y1, y4, 0.0001M))
            {
                var innerAngle = (decimal) Math.Atan2(Convert.ToDouble(y4 - y1), Convert.ToDouble(x4 - x1));
                if (innerAngle == 0 || NearlyEqual(innerAngle, 3.14159265358979M, 0.0001M))
                {
                    // For an offset line directly beside the baseline start, the text is shifted
                    // by two text heights only when x and y compare differently against the
                    // midpoint.
                    if ((x1 < perpendicularPointX) != (y1 < perpendicularPointY))
                    {
                        textPosition = TranslatePoint(textPosition, -textHeight * 2, angle + Math.PI / 2);
                    }
                }
                else if (innerAngle < 0)
                {
                    textPosition = TranslatePoint(textPosition, -textHeight * 2, angle + Math.PI / 2);
                }
            }

            return textPosition;
        }

        /// <summary>
        /// Returns six points: the three inputs, p4 and p5, and the midpoint of p4 and p5. p4 and
        /// p5 are where the perpendiculars through the baseline ends meet the line through the
        /// offset point parallel to the baseline. A null offset point falls back to the baseline
        /// start.
        /// </summary>
        private static Point[] CalculatePoints(Point[] points)
        {
            var x1 = points[0].X;
            var y1 = points[0].Y;
            var x2 = points[1].X;
            var y2 = points[1].Y;
            var x3 = points[2]?.X ?? x1;
            var y3 = points[2]?.Y ?? y1;

            decimal x4, y4, x5, y5;

            // Vertical and horizontal baselines are handled apart, because the slope or its
            // perpendicular would divide by zero.
            if (NearlyEqual(x1, x2, 0.0001M))
            {
                x4 = x5 = x3;
                y4 = y1;
                y5 = y2;
            }
            else if (NearlyEqual(y1, y2, 0.0001M))
            {
                y4 = y5 = y3;
                x4 = x1;
                x5 = x2;
            }
            else
            {
                var slope = (y2 - y1) / (x2 - x1);
                var perpendicularSlope = -1 / slope;
                // This equates y1 + pm·(x − x1) with y3 + m·(x − x3) and solves for x. The same is
                // then done for the second end.
                x4 = (-1 * y1 + perpendicularSlope * x1 + y3 - slope * x3) / (perpendicularSlope - slope);
                y4 = y1 + perpendicularSlope * (x4 - x1);
                x5 = (-1 * y2 + perpendicularSlope * x2 + y3 - slope * x3) / (perpendicularSlope - slope);
                y5 = y2 + perpendicularSlope * (x5 - x2);
            }

            var xp = (x4 + x5) / 2;
            var yp = (y4 + y5) / 2;
            return
            [
                new Point(x1, y1),
                new Point(x2, y2),
                new Point(x3, y3),
                new Point(x4, y4),
                new Point(x5, y5),
                new Point(xp, yp)
            ];
        }

        /// <summary>
        /// The comparison is inclusive: a difference of exactly epsilon counts as equal.
        /// </summary>
        private static bool NearlyEqual(decimal a, decimal b, decimal epsilon = 0.0001M)
        {
            if (a == b)
            {
                return true;
            }

            var diff = Math.Abs(a - b);
            return diff <= epsilon;
        }

        /// <summary>
        /// Moves the point by distance along angle in radians. The offset is computed in double and
        /// converted to decimal.
        /// </summary>
        private static Point TranslatePoint(Point point, double distance, double angle)
        {
            return new Point(point.X + Convert.ToDecimal(distance * Math.Cos(angle)),
                point.Y + Convert.ToDecimal(distance * Math.Sin(angle)));
        }
    }
}
