/*
 * Straight polyline made from an ordered list of points; it renders as LINESTRING WKT and scales
 * into a new Line.
 */
using System.Collections.Generic;
using System.Linq;

namespace LannoDor.Core.Helpers.Geometries
{
    public class Line : ILineString
    {
        /// <summary>
        /// The list passed to the constructor is stored as the same object, not copied, so later
        /// changes to that list show up here.
        /// </summary>
        public List<Point> Points;

        public string DrawableType = "line";
        
        public Line(List<Point> points)
        {
            this.Points = points;
        }
        
        public Line(params Point[] points) : this(points.ToList())
        {
        }

        // ILineString.GetPoints() implementation
        public List<Point> GetPoints() => Points;

        /// <summary>
        /// Point.Scale returns a new Point, so the cast holds; each point is multiplied by its own
        /// axis factor.
        /// </summary>
        public IWellknown Scale(decimal x, decimal y) => new Line(Points.Select(p => p.Scale(x, y) as Point).ToList());
        
        public string Wkt()
        {
            // Example: points (0 0) and (1 2) give 'LINESTRING(0 0, 1 2)'.
            var pointsAsWkt = Points.Wkt();
            return $"LINESTRING({pointsAsWkt})";
        }
        
        public WellknownType GetWellknownType() => WellknownType.Line;
    }
}
