/*
 * Holds an open path as an ordered list of line-string segments and renders it as WKT. A single
 * segment prints as itself, and several are joined into one COMPOUNDCURVE. Scale and
 * BezierCurvedPolyline return new Polylines and leave this one unchanged.
 */
using System.Collections.Generic;
using System.Linq;

namespace LannoDor.Core.Helpers.Geometries
{
    public class Polyline : IWellknown
    {
        public List<ILineString> Segments { get; set; }

        public Polyline()
        {
            Segments = new List<ILineString>();
        }

        public string Wkt()
        {
            if (Segments.Count == 1)
            {
                return Segments[0].Wkt();
            }
            
            // LINESTRING is removed so straight segments become bare lists; with no segments the
            // result is 'COMPOUNDCURVE()'.
            var wkt = string.Join(", ", Segments.Select(lineString => lineString.Wkt().Replace("LINESTRING", "")));

            return $"COMPOUNDCURVE({wkt})";
        }

        /// <summary>
        /// Any curved segment makes this a CurvePolyline; otherwise, including when there are no
        /// segments, it reports Line.
        /// </summary>
        public WellknownType GetWellknownType() =>
            Segments.Any(it => it.GetWellknownType().IsCurvedLineString())
                ? WellknownType.CurvePolyline
                : WellknownType.Line;

        public IWellknown Scale(decimal x, decimal y)
        {
            return new Polyline()
            {
                Segments = Segments.Select(lineString => (ILineString)lineString.Scale(x, y)).ToList()
            };
        }

        public Polyline BezierCurvedPolyline()
        {
            return new Polyline()
            {
                Segments = BezierCurve.FromLineStrings(this.Segments),
            };
        }
    }
}
