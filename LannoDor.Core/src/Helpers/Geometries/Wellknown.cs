/*
 * Reads well-known text into the geometry types of this namespace. Parse picks a parser by the
 * leading keyword. Each parser works as a small cursor: its Wkt property starts as the input and,
 * after Parse, holds only the text not yet consumed, which callers copy back to keep reading.
 * Compound parsers nest by handing the remaining text to simpler ones: coordinate pairs to
 * PointsParser, bare rings to LineParser, arcs to CircularStringParser. Keyword checks ignore case
 * and leading whitespace; several structural failures throw ParserException, and text that no
 * parser accepts throws UnsupportedWktException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace LannoDor.Core.Helpers.Geometries
{
    /// <summary>
    /// An instance just pairs an Id with a WKT string; the static Parse does not use either of
    /// them.
    /// </summary>
    public class Wellknown
    {
        public int Id { get; set; }
        public string Wkt { get; set; }
        
        /// <summary>
        /// Returns the first parser whose keyword matches. The keywords POINT, LINESTRING,
        /// CIRCULARSTRING, COMPOUNDCURVE, POLYGON, CURVEPOLYGON and GEOMETRYCOLLECTION share no
        /// prefix, so any input matches at most one parser. A null input fails every CanParse check
        /// and ends in UnsupportedWktException. Any text left after the parsed object is ignored.
        /// </summary>
        public static IWellknown Parse(string wkt)
        {
            // Parse most primitive first
            if (PointParser.CanParse(wkt)) return new PointParser(wkt).Parse();
            if (PolylineParser.CanParse(wkt)) return new PolylineParser(wkt).Parse();
            if (PolygonParser.CanParse(wkt)) return new PolygonParser(wkt).Parse();
            if (GeometryCollectionParser.CanParse(wkt)) return new GeometryCollectionParser(wkt).Parse();
            
            throw new UnsupportedWktException("Cannot parse unsupported wkt");
        }

        /// <summary>
        /// Strips POINT and then requires exactly one coordinate pair: 'POINT(3 4)' gives Point(3,
        /// 4), while 'POINT(3 4, 5 6)' throws.
        /// </summary>
        public class PointParser
        {
            private const string _wktType = "POINT";

            public static bool CanParse(string wkt)
            {
                return wkt?.Trim().ToUpper().StartsWith(_wktType) ?? false;
            }

            public string Wkt { get; private set; }
            public PointParser(string wkt) => Wkt = wkt;

            public Point Parse()
            {
                Wkt = Wkt.Trim().Substring(_wktType.Length).Trim();
                var pointsParser = new PointsParser(Wkt);
                var points = pointsParser.Parse();
                Wkt = pointsParser.Wkt;
                if (points.Count != 1)
                {
                    throw new ParserException("PointParser failed to find a single point");
                }
                return points[0];
            }
        }

        /// <summary>
        /// Reads a parenthesised list of 'x y' pairs. Each loop pass matches one pair at the start
        /// of the remaining text, parses both numbers in the invariant culture (so '.' is the
        /// decimal separator and exponents are accepted), and moves past it. At the end ')' and
        /// then ',' are passed to Skip; no other step between members of a COMPOUNDCURVE deals with
        /// that comma. Example: '(10 20, 30 40)' gives (10,20) and (30,40).
        /// </summary>
        public class PointsParser
        {
            public string Wkt { get; private set; }

            public PointsParser(string wkt) => Wkt = wkt;

            public List<Point> Parse()
            {
                Wkt = Wkt.Skip('(');
                var points = new List<Point>();
                // The regex is anchored at the start and needs a number followed by at least one
                // whitespace-separated number, so the loop ends at the first item that is not
                // numeric.
                while (Regex().IsMatch(Wkt))
                {
                    var pointAsWkt = Regex().Matches(Wkt)[0].Value;
                    Wkt = Wkt.Substring(pointAsWkt.Length).Trim();
                    var pointValues = pointAsWkt.Split(' ').Select(value => decimal.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture)).ToList();
                    // The split is on single spaces. Three or more numbers still match the regex
                    // but fail this count, so 'x y z' coordinates throw.
                    if (pointValues.Count != 2)
                    {
                        throw new ParserException("PointsParser found invalid number of points");
                    }
                    points.Add(new Point(pointValues[0], pointValues[1]));

                    Wkt = Wkt.Skip(',');
                }
                Wkt = Wkt.Skip(')').Skip(',');
                // An empty or non-numeric list such as '()' yields no points and throws.
                if (points.Count == 0)
                {
                    throw new ParserException("PointsParser failed to parse points");
                }
                return points;
            }

            private Regex Regex() => new Regex(@"^[-+]?([0-9]*\.[0-9]+|[0-9]+)([eE][-+]?[0-9]+)?(\s[-+]?([0-9]*\.[0-9]+|[0-9]+)([eE][-+]?[0-9]+)?){1,}");
        }

        /// <summary>
        /// The LINESTRING keyword is optional, because rings inside POLYGON and COMPOUNDCURVE text
        /// appear as bare '(x y, …)' lists. At least two points are required; 'LINESTRING(0 0, 1
        /// 1)' gives a Line of two points.
        /// </summary>
        public class LineParser
        {
            private const string _wktType = "LINESTRING";

            public static bool CanParse(string wkt)
            {
                return wkt?.Trim().ToUpper().StartsWith(_wktType) ?? false;
            }

            public string Wkt { get; private set; }
            public LineParser(string wkt) => Wkt = wkt;

            public Line Parse()
            {
                Wkt = Wkt.Trim();
                if (CanParse(Wkt))
                {
                    Wkt = Wkt.Substring(_wktType.Length).Trim();
                }
                var pointsParser = new PointsParser(Wkt);
                var points = pointsParser.Parse();
                Wkt = pointsParser.Wkt;
                if (points.Count < 2)
                {
                    throw new ParserException("LineParser failed to find at least two points");
                }
                
                return new Line(points);
            }
        }

        public class CircularStringParser
        {
            /// <summary>
            /// Internal so that CompoundCurveParser and PolygonParser can look for this keyword
            /// inside nested text.
            /// </summary>
            internal const string _wktType = "CIRCULARSTRING";

            public static bool CanParse(string wkt)
            {
                return wkt?.Trim().ToUpper().StartsWith(_wktType) ?? false;
            }

            public string Wkt { get; private set; }
            public CircularStringParser(string wkt) => Wkt = wkt;

            /// <summary>
            /// After the keyword, the list is read with LineParser and must hold exactly three
            /// points; any other count throws, so circular strings of five or more points are
            /// rejected.
            /// </summary>
            public CircularCurve Parse()
            {
                Wkt = Wkt.Trim().Substring(_wktType.Length).Trim();
                var pointsParser = new LineParser(Wkt);
                var line = pointsParser.Parse();
                Wkt = pointsParser.Wkt;
                var points = line.GetPoints();
                if (3 == points.Count)
                {
                    return new CircularCurve(points);
                }
                
                throw new ParserException("CircularStringParser failed to find at least two points");
            }
        }

        public class CompoundCurveParser
        {
            internal const string _wktType = "COMPOUNDCURVE";

            public static bool CanParse(string wkt)
            { 
                return wkt?.Trim().ToUpper().StartsWith(_wktType) ?? false;
            }

            public string Wkt { get; private set; }

            public CompoundCurveParser(string wkt) => Wkt = wkt;

            /// <summary>
            /// Returns the members of a COMPOUNDCURVE in order: a member starting with '(' is read
            /// as a straight Line, and one starting with CIRCULARSTRING as an arc. The loop stops
            /// at the first text that is neither, and then the closing ')' is passed to Skip.
            /// Example: 'COMPOUNDCURVE((0 0, 1 0), CIRCULARSTRING(1 0, 2 1, 3 0))' gives a Line
            /// followed by a CircularCurve.
            /// </summary>
            public List<ILineString> Parse()
            {
                Wkt = Wkt.Trim().Substring(_wktType.Length).Trim().Skip('(');
                
                var lineStrings = new List<ILineString>();
                // No comma is consumed here; the PointsParser behind each member already passes
                // ')' and ',' to Skip.
                while (Wkt.StartsWith("(") || Wkt.ToUpper().StartsWith(CircularStringParser._wktType))
                {
                    if (Wkt.StartsWith("("))
                    {
                        var lineStringParser = new LineParser(Wkt);
                        lineStrings.Add(lineStringParser.Parse());
                        Wkt = lineStringParser.Wkt;
                    } else
                    {
                        var circularStringParser = new CircularStringParser(Wkt);
                        lineStrings.Add(circularStringParser.Parse());
                        Wkt = circularStringParser.Wkt;
                    }
                }

                Wkt = Wkt.Skip(')');
                
                return lineStrings;
            }
        }

        /// <summary>
        /// Wraps any of the three line keywords in a Polyline: LINESTRING and CIRCULARSTRING give
        /// one segment, and COMPOUNDCURVE gives one segment per member. Text that matches none of
        /// them returns an empty Polyline and leaves Wkt unchanged.
        /// </summary>
        public class PolylineParser
        {
            public static bool CanParse(string wkt)
            {
                return CompoundCurveParser.CanParse(wkt) ||
                       LineParser.CanParse(wkt) ||
                       CircularStringParser.CanParse(wkt);
            }
            public string Wkt { get; private set; }

            public PolylineParser(string wkt) => Wkt = wkt;

            public Polyline Parse()
            {
                var polyline = new Polyline();
                if (LineParser.CanParse(Wkt))
                {
                    var lineStringParser = new LineParser(Wkt);
                    polyline.Segments.Add(lineStringParser.Parse());
                    Wkt = lineStringParser.Wkt;
                } else if (CircularStringParser.CanParse(Wkt))
                {
                    var circularStringParser = new CircularStringParser(Wkt);
                    polyline.Segments.Add(circularStringParser.Parse());
                    Wkt = circularStringParser.Wkt;
                } else if (CompoundCurveParser.CanParse(Wkt))
                {
                    var compoundCurveParser = new CompoundCurveParser(Wkt);
                    polyline.Segments.AddRange(compoundCurveParser.Parse());
                    Wkt = compoundCurveParser.Wkt;
                }
                
                return polyline;
            }
        }

        /// <summary>
        /// Accepts both POLYGON and CURVEPOLYGON and returns the same Polygon type for either. Each
        /// ring may be a bare point list, a COMPOUNDCURVE or a CIRCULARSTRING.
        /// </summary>
        public class PolygonParser
        {
            private const string _wktType = "POLYGON";
            private const string _wktCurvedType = "CURVEPOLYGON";

            public static bool CanParse(string wkt)
            {
                if (wkt is null) return false;
                
                var trimmed = wkt.Trim().ToUpper();

                return trimmed.StartsWith(_wktType) || trimmed.StartsWith(_wktCurvedType);
            }

            public string Wkt { get; private set; }

            public PolygonParser(string wkt) => Wkt = wkt;

            public Polygon Parse()
            {
                Wkt = Wkt.Trim();
                // CURVEPOLYGON does not start with POLYGON, so at most one of these two strips
                // removes anything.
                if (Wkt.ToUpper().StartsWith(_wktType)) Wkt = Wkt.Substring(_wktType.Length).Trim();
                if (Wkt.ToUpper().StartsWith(_wktCurvedType)) Wkt = Wkt.Substring(_wktCurvedType.Length).Trim();
                Wkt = Wkt.Skip('(');

                var polygon = new Polygon();
                while (Wkt.StartsWith('(') || Wkt.ToUpper().StartsWith(CompoundCurveParser._wktType) || Wkt.ToUpper().StartsWith(CircularStringParser._wktType))
                {
                    var lines = new List<ILineString>();
                    if (Wkt.ToUpper().StartsWith(CompoundCurveParser._wktType))
                    {
                        var compoundCurveParser = new CompoundCurveParser(Wkt);
                        compoundCurveParser.Parse().ForEach(lines.Add);
                        Wkt = compoundCurveParser.Wkt;
                    }
                    else if (Wkt.ToUpper().StartsWith(CircularStringParser._wktType))
                    {
                        var circularStringParser = new CircularStringParser(Wkt);
                        lines.Add(circularStringParser.Parse());
                        Wkt = circularStringParser.Wkt;
                    }
                    else
                    {
                        var lineStringParser = new LineParser(Wkt);
                        lines.Add(lineStringParser.Parse());
                        Wkt = lineStringParser.Wkt;
                    }

                    // The first ring that produces any lines becomes the exterior, and every later
                    // ring becomes a hole. If a leading COMPOUNDCURVE has no members, the exterior
                    // stays empty and the next ring fills it. Example: 'POLYGON((0 0, 4 0, 4 4, 0
                    // 0), (1 1, 2 1, 2 2, 1 1))' gives a one-Line exterior and one hole holding
                    // one Line.
                    if (polygon.ExteriorRing.Count == 0)
                    {
                        lines.ForEach(polygon.ExteriorRing.Add);
                    }
                    else
                    {
                        polygon.InteriorRings.Add(lines);
                    }

                    // This matters after a COMPOUNDCURVE ring, whose parser stops after its ')'
                    // and leaves the following comma.
                    Wkt = Wkt.Skip(',');
                }

                Wkt = Wkt.Skip(')');

                return polygon;
            }
        }

        public class GeometryCollectionParser
        {
            private const string _wktType = "GEOMETRYCOLLECTION";

            public static bool CanParse(string wkt)
            {
                return wkt?.Trim().ToUpper().StartsWith(_wktType) ?? false;
            }
            
            public string Wkt { get; private set; }
            public GeometryCollectionParser(string wkt) => Wkt = wkt;

            /// <summary>
            /// Reads members one after another until the remaining text starts with none of the
            /// listed keywords, then passes the final ')' to Skip.
            /// </summary>
            public GeometryCollection Parse()
            {
                Wkt = Wkt.Trim().Substring(_wktType.Length).Trim().Skip('(');
                var geometry = new GeometryCollection();
                while (PointParser.CanParse(Wkt) ||
                       LineParser.CanParse(Wkt) ||
                       PolygonParser.CanParse(Wkt) ||
                       CircularStringParser.CanParse(Wkt) ||
                       CompoundCurveParser.CanParse(Wkt))
                {
                    // Every keyword check below tests the same unchanged Wkt, and the keywords
                    // share no prefix, so exactly one branch runs per pass; its leftover text is
                    // copied back into Wkt afterwards.
                    var beforeParsedWkt = string.Empty;
                    if (PointParser.CanParse(Wkt))
                    {
                        var pointParser = new PointParser(Wkt);
                        geometry.Add(pointParser.Parse());
                        beforeParsedWkt = pointParser.Wkt;
                    }
                    if (LineParser.CanParse(Wkt))
                    {
                        var lineParser = new LineParser(Wkt);
                        geometry.Add(lineParser.Parse());
                        beforeParsedWkt = lineParser.Wkt;
                    }
                    if (CompoundCurveParser.CanParse(Wkt))
                    {
                        var compoundCurveParser = new CompoundCurveParser(Wkt);
                        // A COMPOUNDCURVE member is passed to Add as the list of its members
                        // rather than wrapped in a Polyline, and LINESTRING becomes a Line.
                        geometry.Add(compoundCurveParser.Parse());
                        beforeParsedWkt = compoundCurveParser.Wkt;
                    }
                    if (PolygonParser.CanParse(Wkt))
                    {
                        var polygonParser = new PolygonParser(Wkt);
                        geometry.Add(polygonParser.Parse());
                        beforeParsedWkt = polygonParser.Wkt;
                    }
                    if (CircularStringParser.CanParse(Wkt))
                    {
                        var circularStringParser = new CircularStringParser(Wkt);
                        geometry.Add(circularStringParser.Parse());
                        beforeParsedWkt = circularStringParser.Wkt;
                    }
                    Wkt = beforeParsedWkt;
                    
                    Wkt = Wkt.Skip(',');
                }
                Wkt = Wkt.Skip(')');
                return geometry;
            }
        }

        /// <summary>
        /// Both exception types derive from InvalidOperationException, so catching that base type
        /// covers every failure that these parsers raise themselves.
        /// </summary>
        public class ParserException : InvalidOperationException
        {
            public ParserException(string message) : base(message) { }
        }

        public class UnsupportedWktException : InvalidOperationException
        {
            public UnsupportedWktException(string message) : base(message) { }
        }
    }
}
