/*
 * Models a polygon as an exterior ring plus zero or more holes, where each ring is a list of line
 * strings that may mix straight and curved pieces. Wkt writes a plain POLYGON only when every ring
 * is a single Line, and otherwise a CURVEPOLYGON of COMPOUNDCURVE rings. GetWellknownType
 * classifies the shape by whether the exterior or any hole holds a curved piece and whether any
 * holes exist. Scale and BezierCurvedPolygon each build a new Polygon ring by ring.
 */
using System.Collections.Generic;
using System.Linq;

namespace LannoDor.Core.Helpers.Geometries
{
    public class Polygon : IWellknown
    {
        /// <summary>
        /// Ordered pieces of the outer boundary; it starts empty and is filled by the caller or by
        /// PolygonParser.
        /// </summary>
        public List<ILineString> ExteriorRing { get; set; }
        
        /// <summary>
        /// Ring with empty list represents hole without any Lines in it, which is weird, but is valid +http://dataurbana.com.br/8-supported-geometry-types
        /// </summary>
        public List<List<ILineString>> InteriorRings { get; set; }

        public Polygon()
        {
            ExteriorRing = new List<ILineString>();
            InteriorRings = new List<List<ILineString>>();
        }

        public string Wkt()
        {
            if (IsLinearPolygon())
            {
                // Example: a one-Line exterior (0 0, 4 0, 4 4, 0 0) with no holes renders as
                // 'POLYGON((0 0, 4 0, 4 4, 0 0))', and each hole adds ', (…)' inside the same
                // outer parentheses.
                var linearPolygonWkt = $"({ExteriorRing[0].GetPoints().Wkt()})";
                InteriorRings.ForEach(r =>
                {
                    linearPolygonWkt += $", ({r[0].GetPoints().Wkt()})";
                });

                return $"POLYGON({linearPolygonWkt})";
            }
            
            // The LINESTRING keyword is removed from each piece, so straight parts appear as bare
            // '(x y, …)' lists, which is the form CompoundCurveParser reads back; other keywords
            // are kept.
            var exteriorСurve = string.Join(", ", ExteriorRing.Select(lineString => lineString.Wkt().Replace("LINESTRING", "")));
            var wkt = $"COMPOUNDCURVE({exteriorСurve})";
            InteriorRings.ForEach(ring =>
            {
                var ringWkt = string.Join(", ", ring.Select(lineString => lineString.Wkt().Replace("LINESTRING", "")));
                wkt += $", COMPOUNDCURVE({ringWkt})";
            });

            return $"CURVEPOLYGON({wkt})";
        }

        /// <summary>
        /// A curved exterior takes precedence: with a curved hole the result is
        /// CurvePolygonWithCurveCutout, with only straight holes CurvePolygonWithCutout, and
        /// otherwise CurvePolygon. A straight exterior yields PolygonWithCurveCutout,
        /// PolygonWithCutout or Polygon by the same hole checks. An interior ring that is an empty
        /// list still counts as a hole.
        /// </summary>
        public WellknownType GetWellknownType()
        {
            bool HasCurvedLineString(ILineString it) => it.GetWellknownType().IsCurvedLineString();
            var hasCurve = ExteriorRing.Any(HasCurvedLineString);
            var hasInteriorRings = InteriorRings.Count > 0;
            var hasInteriorCurve =
                InteriorRings.Any(ring => ring.Any(HasCurvedLineString));

            if (hasCurve)
            {
                if (hasInteriorCurve)
                {
                    return WellknownType.CurvePolygonWithCurveCutout;
                } 

                if (hasInteriorRings)
                {
                    return WellknownType.CurvePolygonWithCutout;
                }
                
                return WellknownType.CurvePolygon;
            }

            if (hasInteriorCurve)
            {
                return WellknownType.PolygonWithCurveCutout;
            }

            if (hasInteriorRings)
            {
                return WellknownType.PolygonWithCutout;
            }
            
            return WellknownType.Polygon;
        }

        /// <summary>
        /// Every piece of every ring is scaled by the same x and y factors into new lists, so this
        /// polygon's lists are left as they are.
        /// </summary>
        public IWellknown Scale(decimal x, decimal y)
        {
            return new Polygon()
            {
                ExteriorRing = ExteriorRing.Select(line => line.Scale(x, y) as ILineString).ToList(),
                InteriorRings = InteriorRings.Select(ring => ring.Select(line => line.Scale(x, y) as ILineString).ToList())
                                    .ToList()
            };
        }

        /// <summary>
        /// Uses an exact type match: each ring must hold exactly one piece whose runtime type is
        /// Line. An empty exterior, an empty hole, or a ring split into several Lines all force the
        /// CURVEPOLYGON form.
        /// </summary>
        private bool IsLinearPolygon()
        {
            return  ExteriorRing.Count == 1 &&
                    ExteriorRing[0].GetType() == typeof(Line) &&
                    InteriorRings.TrueForAll(r => r.Count == 1 && r[0].GetType() == typeof(Line));
        }

        /// <summary>
        /// Creates new instance of Polygon with Bezier-curved outlines
        /// </summary>
        public Polygon BezierCurvedPolygon()
        {
            // The exterior and each hole go through BezierCurve.FromLineStrings separately, so the
            // number and order of holes are kept.
            var curvedPolygon = new Polygon();

            curvedPolygon.ExteriorRing = BezierCurve.FromLineStrings(this.ExteriorRing);
            curvedPolygon.InteriorRings =
                this.InteriorRings.Select(BezierCurve.FromLineStrings).ToList();

            return curvedPolygon;
        }
    }
}
