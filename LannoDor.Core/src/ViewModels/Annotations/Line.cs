using System;
using System.Collections.Generic;
using System.Linq;
using LannoDor.Client.Entities.Annotations;

namespace LannoDor.Core.ViewModels.Annotations
{
    /// <summary>
    /// One segment of an annotation's stroke, in document pixels, with the letter its measure
    /// group gives it (A, B, C...).
    /// </summary>
    public class Line
    {
        public Line(Point start, Point end, string letter)
        {
            Start = start;
            End = end;
            Letter = letter;
        }

        public Point Start { get; }

        public Point End { get; }

        public string Letter { get; }

        private double Dx => End.X - Start.X;

        private double Dy => End.Y - Start.Y;

        public double Length => Math.Sqrt(Dx * Dx + Dy * Dy);

        /// <summary>
        /// Direction from Start to End, in radians from the x axis.
        /// </summary>
        public float Radians => (float)Math.Atan2(Dy, Dx);

        /// <summary>
        /// Direction from Start to End, in degrees from the x axis.
        /// </summary>
        public float Angle => (float)(Radians * 180 / Math.PI);

        /// <summary>
        /// The line from this line's start to the point of other (taken as an endless line) that
        /// is nearest to this line's end.
        /// </summary>
        public Line ProjectTo(Line other)
        {
            var dx = other.Dx;
            var dy = other.Dy;
            var lengthSquared = dx * dx + dy * dy;
            if (lengthSquared == 0)
                return new Line(Start, new Point(other.Start), Letter);

            var t = ((End.X - other.Start.X) * dx + (End.Y - other.Start.Y) * dy) / lengthSquared;
            return new Line(Start, new Point(other.Start.X + t * dx, other.Start.Y + t * dy), Letter);
        }

        /// <summary>
        /// Whether the two segments cross or touch.
        /// </summary>
        public bool LinesIntersecting(Line other)
        {
            var d1 = Cross(other.Start, other.End, Start);
            var d2 = Cross(other.Start, other.End, End);
            var d3 = Cross(Start, End, other.Start);
            var d4 = Cross(Start, End, other.End);

            if (((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0)))
                return true;

            return (d1 == 0 && OnSegment(other.Start, other.End, Start))
                   || (d2 == 0 && OnSegment(other.Start, other.End, End))
                   || (d3 == 0 && OnSegment(Start, End, other.Start))
                   || (d4 == 0 && OnSegment(Start, End, other.End));
        }

        private static double Cross(Point a, Point b, Point c) => (double)(b.X - a.X) * (c.Y - a.Y) - (double)(b.Y - a.Y) * (c.X - a.X);

        private static bool OnSegment(Point a, Point b, Point p)
            => p.X >= Math.Min(a.X, b.X) && p.X <= Math.Max(a.X, b.X) && p.Y >= Math.Min(a.Y, b.Y) && p.Y <= Math.Max(a.Y, b.Y);

        /// <summary>
        /// Walks along the lines and cuts them again into segments of the given length; the last
        /// segment takes what is left. Letters are not kept.
        /// </summary>
        public static Line[] AllEqual(Line[] lines, int segmentLength)
        {
            if (lines == null || lines.Length == 0)
                return Array.Empty<Line>();
            if (segmentLength <= 0)
                return lines;

            var result = new List<Line>();
            var segmentStart = lines[0].Start;
            double remaining = segmentLength;

            foreach (var line in lines)
            {
                var length = line.Length;
                double travelled = 0;
                while (length - travelled >= remaining)
                {
                    travelled += remaining;
                    var t = travelled / length;
                    var point = new Point(line.Start.X + t * line.Dx, line.Start.Y + t * line.Dy);
                    result.Add(new Line(segmentStart, point, ""));
                    segmentStart = point;
                    remaining = segmentLength;
                }

                remaining -= length - travelled;
            }

            var last = lines[^1].End;
            if (last.X != segmentStart.X || last.Y != segmentStart.Y)
                result.Add(new Line(segmentStart, new Point(last), ""));

            return result.ToArray();
        }

        /// <summary>
        /// The points that the lines join: the first start, then every end.
        /// </summary>
        public static Point[] ToPoints(Line[] lines)
        {
            if (lines == null || lines.Length == 0)
                return Array.Empty<Point>();

            return new[] { new Point(lines[0].Start) }.Concat(lines.Select(l => new Point(l.End))).ToArray();
        }

        /// <summary>
        /// One arc per line, as drawn along a cloud's edge: the control point sits half a length
        /// away from the middle of the line, outside the shape (to the left of a clockwise drawing,
        /// to the right of a counter-clockwise one).
        /// </summary>
        public static Curve[] GetArcs(Line[] lines, bool isClockwise)
        {
            if (lines == null)
                return Array.Empty<Curve>();

            return lines.Select(line =>
            {
                var length = line.Length;
                var middleX = line.Start.X + line.Dx / 2;
                var middleY = line.Start.Y + line.Dy / 2;
                // Unit normal to the left of the direction of travel.
                var normalX = length == 0 ? 0 : -line.Dy / length;
                var normalY = length == 0 ? 0 : line.Dx / length;
                var side = isClockwise ? 1 : -1;

                return new Curve
                {
                    P1 = new Point(line.Start),
                    P2 = new Point(line.End),
                    CP = new Point(middleX + side * normalX * length / 2, middleY + side * normalY * length / 2)
                };
            }).ToArray();
        }
    }
}
