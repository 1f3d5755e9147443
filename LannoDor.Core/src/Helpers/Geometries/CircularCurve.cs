/*
 * Holds the point list of a circular arc string and writes it as CIRCULARSTRING text. BezierCurve
 * reads its first three points when converting the arc.
 */
using System.Collections.Generic;
using System.Linq;

namespace LannoDor.Core.Helpers.Geometries
{
    public class CircularCurve : ILineString
    {
        public List<Point> Points;

        /// <summary>
        /// The given list is stored as-is, so later changes to it show through Points.
        /// </summary>
        public CircularCurve(List<Point> points)
        {
            Points = points;
        }

        public CircularCurve(params Point[] points) : this(points.ToList())
        {
        }

        public List<Point> GetPoints()
        {
            return Points;
        }

        public string Wkt()
        {
            return $"CIRCULARSTRING({Points.Wkt()})";
        }

        public WellknownType GetWellknownType()
        {
            return WellknownType.CircularCurve;
        }

        /// <summary>
        /// Returns a new curve with each point scaled; this one is unchanged.
        /// </summary>
        public IWellknown Scale(decimal x, decimal y)
        {
            return new CircularCurve(Points.Select(p => p.Scale(x, y) as Point).ToList());
        }
    }
}
