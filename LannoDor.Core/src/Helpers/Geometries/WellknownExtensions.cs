using LannoDor.Core.Helpers.Geometries;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace LannoDor.Core.Helpers.Geometries
{
    public static class WellknownExtensions
    {
        public static DataTable ToDataTable(this List<Wellknown> wellknowns)
        {
            // The table has one Id and one Wkt row per item, in list order.
            var dt = new DataTable();

            dt.Columns.Add("Id", typeof(int));
            dt.Columns.Add("Wkt", typeof(string));

            wellknowns.ForEach(wk =>
            {
                var row = dt.NewRow();

                row["Id"] = wk.Id;
                row["Wkt"] = wk.Wkt;

                dt.Rows.Add(row);
            });

            return dt;
        }

        public static Wellknown Scale(this Wellknown wellknown, Tuple<decimal, decimal> scale) => wellknown.Scale(scale.Item1, scale.Item2);

        public static Wellknown Scale(this Wellknown wellknown, decimal x, decimal y)
        {
            // Parses the WKT, scales it and writes it back out, keeping Id so the scaled shape
            // stays matched to its source.
            var scaledWkt = Wellknown.Parse(wellknown.Wkt).Scale(x, y).Wkt();
            return new Wellknown
            {
                Id = wellknown.Id,
                Wkt = scaledWkt
            };
        }

        public static bool IsCurvedLineString(this WellknownType wellknownType) =>
            wellknownType == WellknownType.CircularCurve ||
            wellknownType == WellknownType.BezierCurve;

        /// <summary>
        /// Removes a single leading c and trims what follows; a string that does not start with c
        /// is returned unchanged.
        /// </summary>
        public static string Skip(this string s, char c) => s.StartsWith(c) ? s[1..].Trim() : s;

        /// <summary>
        /// Calculates the length/perimeter of the wellknown geometry
        /// </summary>
        /// <returns>The length value of the geometry's length/perimeter</returns>
        public static double CalculateLength(this IWellknown wkt) => wkt switch
        {
            Polyline poly => CalculatePolylineLength(poly),
            Polygon polygon => CalculatePolygonPerimeter(polygon),
            Line line => CalculateLineLength(line),
            CircularCurve curve => CalculateCircularCurveLength(curve),
            GeometryCollection collection => CalculateGeometryCollectionLength(collection),
            _ => 0,
        };

        /// <summary>
        /// Calculates the length of each segment in the wellknown geometry
        /// </summary>
        /// <returns>List of lengths for each segment in the geometry</returns>
        public static List<double> CalculateSegmentLengths(this IWellknown wkt) => wkt switch
        {
            Polyline poly => CalculatePolylineSegmentLengths(poly),
            Polygon polygon => CalculatePolygonSegmentLengths(polygon),
            Line line => CalculateLineSegmentLengths(line),
            CircularCurve curve => CalculateCircularCurveSegmentLengths(curve),
            GeometryCollection collection => CalculateGeometryCollectionSegmentLengths(collection),
            _ => []
        };

        /// <summary>
        /// Gets detailed segment information including length, type, and positions for each segment in the wellknown geometry
        /// </summary>
        /// <param name="wkt">The wellknown geometry to get segment info for</param>
        /// <param name="wktForPositions">Optional separate geometry whose segment center points are used for on-screen positions (e.g. zoomed-in geometry while lengths are computed from the real geometry)</param>
        /// <returns>List of segment information including length, type, start/end points, and other metadata</returns>
        public static List<GeometrySegmentInfo> GetSegmentInfo(this IWellknown wkt, IWellknown wktForPositions = null) => wkt switch
        {
            Polyline poly => GetPolylineSegmentInfo(poly, wktForPositions as Polyline),
            Polygon polygon => GetPolygonSegmentInfo(polygon, wktForPositions as Polygon),
            Line line => GetLineSegmentInfo(line, lineForPositions: wktForPositions as Line),
            CircularCurve curve => GetCircularCurveSegmentInfo(curve, curveForPositions: wktForPositions as CircularCurve),
            GeometryCollection collection => GetGeometryCollectionSegmentInfo(collection, wktForPositions as GeometryCollection),
            _ => []
        };

        /// <summary>
        /// Gets all points from a wellknown geometry in segment order with duplicates removed
        /// </summary>
        /// <returns>List of unique points ordered by polyline segment sequence</returns>
        public static List<Point> GetOrderedPoints(this IWellknown wkt)
        {
            IWellknown geometry = wkt;

            switch (geometry)
            {
                case Polyline polyline:
                    var orderedPoints = new List<Point>();

                    // Collect points by traversing segments in order, removing duplicates at endpoints
                    foreach (var segment in polyline.Segments)
                    {
                        var segmentPoints = segment.GetPoints();
                        foreach (var point in segmentPoints)
                        {
                            // Skip duplicate points at segment boundaries
                            if (orderedPoints.Count > 0 &&
                                orderedPoints[^1].X == point.X &&
                                orderedPoints[^1].Y == point.Y)
                            {
                                continue;
                            }
                            orderedPoints.Add(point);
                        }
                    }
                    return orderedPoints;

                case ILineString lineString:
                    // For single line strings, return points as-is
                    return lineString.GetPoints();

                case GeometryCollection collection:
                    // For geometry collections, process first polyline or line string found
                    foreach (var geom in collection.Geometries)
                    {
                        if (geom is Polyline || geom is ILineString)
                        {
                            return GetOrderedPoints(geom);
                        }
                    }
                    return [];

                default:
                    return [];
            }
        }

        /// <summary>
        /// Calculates the total length of all segments in a polyline
        /// </summary>
        private static double CalculatePolylineLength(Polyline polyline)
        {
            var totalLength = 0.0;
            foreach (var segment in polyline.Segments)
            {
                totalLength += segment switch
                {
                    Line line => CalculateLineLength(line),
                    CircularCurve curve => CalculateCircularCurveLength(curve),
                    _ => 0.0
                };
            }
            return totalLength;
        }

        /// <summary>
        /// Calculates the perimeter of a polygon including exterior and interior rings
        /// </summary>
        private static double CalculatePolygonPerimeter(Polygon polygon)
        {
            var totalPerimeter = 0.0;

            // Calculate exterior ring perimeter
            foreach (var segment in polygon.ExteriorRing)
            {
                totalPerimeter += segment switch
                {
                    Line line => CalculateLineLength(line),
                    CircularCurve curve => CalculateCircularCurveLength(curve),
                    _ => 0.0
                };
            }

            // Calculate interior rings perimeter
            foreach (var interiorRing in polygon.InteriorRings)
            {
                foreach (var segment in interiorRing)
                {
                    totalPerimeter += segment switch
                    {
                        Line line => CalculateLineLength(line),
                        CircularCurve curve => CalculateCircularCurveLength(curve),
                        _ => 0.0
                    };
                }
            }

            return totalPerimeter;
        }

        /// <summary>
        /// Calculates the length of a simple line segment
        /// </summary>
        private static double CalculateLineLength(Line line)
        {
            var points = line.GetPoints();
            if (points == null || points.Count < 2)
                return 0;

            var totalLength = 0.0;
            for (int i = 0; i < points.Count - 1; i++)
            {
                var segment = new LineSegment(points[i], points[i + 1]);
                totalLength += (double)segment.Distance();
            }

            return totalLength;
        }

        /// <summary>
        /// Calculates the length of a circular curve
        /// </summary>
        private static double CalculateCircularCurveLength(CircularCurve curve)
        {
            var points = curve.GetPoints();
            // Fewer than 3 points cannot form an arc, so the length is 0 rather than an exception.
            if (points == null || points.Count < 3)
                return 0;

            var totalLength = 0.0;

            // A circular curve is made up of multiple arcs, each spanning 3 points
            if (points.Count == 3)
            {
                // Single arc
                var arc = new Arc(points[0], points[1], points[2]);
                totalLength += (double)arc.Length();
            }
            else
            {
                // Multiple arcs
                for (int i = 0; i < points.Count - 2; i += 2)
                {
                    var arc = new Arc(points[i], points[i + 1], points[i + 2]);
                    totalLength += (double)arc.Length();
                }
            }

            return totalLength;
        }

        /// <summary>
        /// Calculates the total length of all geometries in a geometry collection
        /// </summary>
        private static double CalculateGeometryCollectionLength(GeometryCollection collection)
        {
            var totalLength = 0.0;
            foreach (var geometry in collection.Geometries)
            {
                totalLength += geometry.CalculateLength();
            }
            return totalLength;
        }

        /// <summary>
        /// Calculates the length of each segment in a polyline
        /// </summary>
        private static List<double> CalculatePolylineSegmentLengths(Polyline polyline)
        {
            var segmentLengths = new List<double>();
            foreach (var segment in polyline.Segments)
            {
                List<double> lengths = segment switch
                {
                    Line line => CalculateLineSegmentLengths(line),
                    CircularCurve curve => CalculateCircularCurveSegmentLengths(curve),
                    _ => []
                };
                segmentLengths.AddRange(lengths);
            }
            return segmentLengths;
        }

        /// <summary>
        /// Calculates the length of each segment in a polygon (including all rings)
        /// </summary>
        private static List<double> CalculatePolygonSegmentLengths(Polygon polygon)
        {
            var segmentLengths = new List<double>();

            // Calculate exterior ring segment lengths
            foreach (var segment in polygon.ExteriorRing)
            {
                List<double> lengths = segment switch
                {
                    Line line => CalculateLineSegmentLengths(line),
                    CircularCurve curve => CalculateCircularCurveSegmentLengths(curve),
                    _ => []
                };
                segmentLengths.AddRange(lengths);
            }

            // Calculate interior rings segment lengths
            foreach (var interiorRing in polygon.InteriorRings)
            {
                foreach (var segment in interiorRing)
                {
                    List<double> lengths = segment switch
                    {
                        Line line => CalculateLineSegmentLengths(line),
                        CircularCurve curve => CalculateCircularCurveSegmentLengths(curve),
                        _ => []
                    };
                    segmentLengths.AddRange(lengths);
                }
            }

            return segmentLengths;
        }

        /// <summary>
        /// Calculates the length of each segment in a line (one per pair of consecutive points)
        /// </summary>
        private static List<double> CalculateLineSegmentLengths(Line line)
        {
            var segmentLengths = new List<double>();
            var points = line.GetPoints();
            if (points == null || points.Count < 2)
                return segmentLengths;

            for (int i = 0; i < points.Count - 1; i++)
            {
                var segment = new LineSegment(points[i], points[i + 1]);
                segmentLengths.Add((double)segment.Distance());
            }

            return segmentLengths;
        }

        /// <summary>
        /// Calculates the length of each arc segment in a circular curve
        /// </summary>
        private static List<double> CalculateCircularCurveSegmentLengths(CircularCurve curve)
        {
            var segmentLengths = new List<double>();
            var points = curve.GetPoints();
            if (points == null || points.Count < 3)
                return segmentLengths;

            // A circular curve is made up of multiple arcs, each spanning 3 points
            if (points.Count == 3)
            {
                // Single arc
                var arc = new Arc(points[0], points[1], points[2]);
                segmentLengths.Add((double)arc.Length());
            }
            else
            {
                // Multiple arcs
                for (int i = 0; i < points.Count - 2; i += 2)
                {
                    var arc = new Arc(points[i], points[i + 1], points[i + 2]);
                    segmentLengths.Add((double)arc.Length());
                }
            }

            return segmentLengths;
        }

        /// <summary>
        /// Calculates the length of each segment in a geometry collection
        /// </summary>
        private static List<double> CalculateGeometryCollectionSegmentLengths(GeometryCollection collection)
        {
            var segmentLengths = new List<double>();
            foreach (var geometry in collection.Geometries)
            {
                segmentLengths.AddRange(geometry.CalculateSegmentLengths());
            }
            return segmentLengths;
        }

        /// <summary>
        /// Gets detailed information about each segment in a polyline
        /// </summary>
        private static List<GeometrySegmentInfo> GetPolylineSegmentInfo(Polyline polyline, Polyline polylineForPositions = null)
        {
            var segmentIndex = 0;
            // A polyline is an open chain, so no run wraps from its last segment back to its
            // first.
            return GetChainSegmentInfo(polyline.Segments, polylineForPositions?.Segments, null, false, ref segmentIndex);
        }

        /// <summary>
        /// Gets detailed information about each segment in a polygon (including all rings)
        /// </summary>
        private static List<GeometrySegmentInfo> GetPolygonSegmentInfo(Polygon polygon, Polygon polygonForPositions = null)
        {
            var segmentIndex = 0;

            // The exterior ring and each interior ring are closed chains, so arcs may merge across
            // each ring's seam but never from one ring into another.
            var segments = GetChainSegmentInfo(polygon.ExteriorRing, polygonForPositions?.ExteriorRing, "Exterior", true, ref segmentIndex);

            for (int ringIndex = 0; ringIndex < polygon.InteriorRings.Count; ringIndex++)
            {
                var ringForPositions = polygonForPositions != null && ringIndex < polygonForPositions.InteriorRings.Count
                    ? polygonForPositions.InteriorRings[ringIndex]
                    : null;
                segments.AddRange(GetChainSegmentInfo(
                    polygon.InteriorRings[ringIndex],
                    ringForPositions,
                    $"Interior_{ringIndex}",
                    true,
                    ref segmentIndex));
            }

            return segments;
        }

        /// <summary>
        /// Gets detailed information about each segment in a chain of segments
        /// </summary>
        /// <param name="chain">Segments whose lengths/radii are compared to decide merging</param>
        /// <param name="chainForPositions">Optional parallel segments whose positions are used for the merged segments (e.g. screen space)</param>
        /// <param name="ringId">Ring identifier stamped onto each merged segment (exterior/interior ring)</param>
        /// <param name="isClosed">True if the chain wraps around, so a co-circular run can start anywhere in it</param>
        private static List<GeometrySegmentInfo> GetChainSegmentInfo(
            List<ILineString> chain,
            List<ILineString> chainForPositions,
            string ringId,
            bool isClosed,
            ref int segmentIndex)
        {
            var positionChain = chainForPositions ?? chain;
            var chainSegments = new List<GeometrySegmentInfo>();
            var circles = new List<Circle>();

            for (int i = 0; i < chain.Count; i++)
            {
                var segment = chain[i];
                // When the position chain is shorter, the segment itself supplies the positions.
                var segmentForPositions = i < positionChain.Count ? positionChain[i] : segment;

                switch (segment)
                {
                    case Line line:
                        var lineSegments = GetLineSegmentInfo(line, ringId: ringId, lineForPositions: segmentForPositions as Line);
                        chainSegments.AddRange(lineSegments);
                        // One null per line segment keeps circles index-aligned with
                        // chainSegments, which the merge step relies on.
                        circles.AddRange(lineSegments.Select(_ => (Circle)null));
                        break;
                    case CircularCurve curve:
                        var curveSegments = GetCircularCurveSegmentInfo(curve, ringId: ringId, curveForPositions: segmentForPositions as CircularCurve);
                        chainSegments.AddRange(curveSegments);
                        // Take trims circles to the number of segments actually produced, since
                        // the curve can return none when its position points are too few.
                        circles.AddRange(GetArcCircles(curve).Take(curveSegments.Count));
                        break;
                }
            }

            var merged = MergeCoCircularArcs(chainSegments, circles, isClosed);
            foreach (var segment in merged)
            {
                // Indices are assigned after merging so they stay consecutive, and through the
                // shared ref they keep counting across the rings of a polygon.
                segment.SegmentIndex = segmentIndex++;
            }

            return merged;
        }

        /// <summary>
        /// Gets the circle each curve segment (an arc of 3 points) lies on, in the same order
        /// as the segments <see cref="GetCircularCurveSegmentInfo"/> produces for that curve
        /// </summary>
        private static List<Circle> GetArcCircles(CircularCurve curve)
        {
            var points = curve.GetPoints();
            var circles = new List<Circle>();

            // Consecutive arcs share an end point, so the step is 2: points 0-1-2, then 2-3-4, and
            // so on. A trailing point that cannot complete an arc is ignored.
            for (int i = 0; i + 2 < points.Count; i += 2)
            {
                circles.Add(new Arc(points[i], points[i + 1], points[i + 2]).Circle());
            }

            return circles;
        }

        /// <summary>
        /// Merges runs of arc segments that lie on the same circle into a single arc segment,
        /// because to a user they are the same arc
        /// </summary>
        /// <param name="segments">Measured segments, which may still be split into several colinear arcs</param>
        /// <param name="circles">Parallel: the circle each segment lies on, or null for a line</param>
        /// <param name="isClosed">True if the chain wraps around (a polygon ring), where a run may start anywhere</param>
        private static List<GeometrySegmentInfo> MergeCoCircularArcs(List<GeometrySegmentInfo> segments, List<Circle> circles, bool isClosed)
        {
            int count = segments.Count;
            // Zero or one segment has nothing to merge and is returned as given.
            if (count < 2)
            {
                return segments;
            }

            bool AreCoCircular(int previous, int next) =>
                IsSameCircle(circles[previous], circles[next]);

            var merged = new List<GeometrySegmentInfo>();
            var run = new List<GeometrySegmentInfo>();

            // A closed chain may begin a run inside itself, so rotate it until the first segment is
            // not co-circular with the one before it: that segment starts a run, and the run never
            // gets cut in two at the seam.
            int start = 0;
            if (isClosed)
            {
                // Walk forward while a segment continues the circle of the one before it (wrapping
                // with (start - 1 + count) % count), so the loop below begins at a true run start
                // and a run crossing the seam stays whole.
                while (start < count && AreCoCircular((start - 1 + count) % count, start))
                {
                    start++;
                }

                // Every segment continues the one before it only when the whole ring lies on one
                // circle; any start works then and the ring merges into one arc.
                if (start == count)
                {
                    start = 0; // every segment is part of one run around the whole ring
                }
            }

            for (int step = 0; step < count; step++)
            {
                int i = (start + step) % count;

                // A segment that does not continue the previous circle closes the current run.
                // Lines have a null circle and never match, so each line stays a run of its own.
                if (run.Count > 0 && !AreCoCircular((i - 1 + count) % count, i))
                {
                    merged.Add(MergeRun(run));
                    run.Clear();
                }

                run.Add(segments[i]);
            }

            // The last run is flushed here because the loop only closes a run when the next one
            // begins; count is at least 2, so run is never empty.
            merged.Add(MergeRun(run));
            return merged;
        }

        /// <summary>
        /// Whether two arcs lie on the same circle, within a small tolerance to absorb the rounding
        /// error of a circle arranged from its points
        /// </summary>
        private static bool IsSameCircle(Circle a, Circle b)
        {
            // A null circle stands for a line segment, which never lies on a circle with anything.
            if (a == null || b == null)
            {
                return false;
            }

            // The tolerance scales with size: for radii 100 and 100.05 it is 0.1, so both the
            // radius difference and the distance between centers must be within 0.1.
            var tolerance = Math.Max(a.Radius, b.Radius) * 0.001m; // 0.1% of the radius

            return Math.Abs(a.Radius - b.Radius) <= tolerance
                && new LineSegment(a.Center, b.Center).Distance() <= tolerance;
        }

        /// <summary>
        /// Combines a run of segments that make up one arc: the total length and the end points
        /// stay, but the control point is the arc's midpoint on the circle rather than the shared
        /// end point of two of the colinear segments it replaces
        /// </summary>
        private static GeometrySegmentInfo MergeRun(List<GeometrySegmentInfo> run)
        {
            if (run.Count == 1)
            {
                return run[0];
            }

            // An odd-length run has a middle segment whose own arc midpoint is the merged
            // midpoint; an even-length run's midpoint is the shared end of its two middle
            // segments. For 3 segments that is run[1].Center, for 4 it is run[1].EndPoint.
            var mid = run.Count % 2 == 1
                ? run[run.Count / 2].Center
                : run[(run.Count / 2) - 1].EndPoint;

            return new GeometrySegmentInfo
            {
                Type = SegmentType.Arc,
                StartPoint = run[0].StartPoint,
                ControlPoint = mid,
                EndPoint = run[^1].EndPoint,
                Center = mid,
                LengthInPixels = run.Sum(segment => segment.LengthInPixels),
                RingIdentifier = run[0].RingIdentifier,
            };
        }

        /// <summary>
        /// Gets detailed information about each segment in a line
        /// </summary>
        /// <param name="line">Points whose distances determine each segment's length</param>
        /// <param name="startIndex">Index assigned to the first segment</param>
        /// <param name="ringId">Ring identifier assigned to the segments (exterior/interior ring)</param>
        /// <param name="lineForPositions">Optional parallel line whose points are used for segment positions (e.g. screen space)</param>
        private static List<GeometrySegmentInfo> GetLineSegmentInfo(Line line, int startIndex = 0, string ringId = null, Line lineForPositions = null)
        {
            var segments = new List<GeometrySegmentInfo>();
            var points = line.GetPoints(); // for length/radius calculations
            var positionPoints = lineForPositions?.GetPoints() ?? points; // for positioning (e.g., zoomed-in)

            if (points == null || points.Count < 2)
                return segments;

            for (int i = 0; i < points.Count - 1; i++)
            {
                var segment = new LineSegment(points[i], points[i + 1]);

                // Use positionPoints for calculating the mid-midpoint for display
                var startPoint = i < positionPoints.Count ? positionPoints[i] : points[i];
                var endPoint = (i + 1) < positionPoints.Count ? positionPoints[i + 1] : points[i + 1];
                var midPoint = new Point(
                    (startPoint.X + endPoint.X) / 2,
                    (startPoint.Y + endPoint.Y) / 2
                );

                segments.Add(new GeometrySegmentInfo
                {
                    Type = SegmentType.Line,
                    StartPoint = startPoint,
                    EndPoint = endPoint,
                    ControlPoint = null,
                    Center = midPoint,
                    LengthInPixels = Convert.ToDouble(segment.Distance()),
                    SegmentIndex = startIndex + i,
                    RingIdentifier = ringId
                });
            }

            return segments;
        }

        /// <summary>
        /// Gets detailed information about each segment in a circular curve
        /// </summary>
        /// <param name="curve">Points whose distances determine each segment's length and radius</param>
        /// <param name="startIndex">Index assigned to the first segment</param>
        /// <param name="ringId">Ring identifier assigned to the segments (exterior/interior ring)</param>
        /// <param name="curveForPositions">Optional parallel curve whose points are used for segment positions (e.g. screen space)</param>
        private static List<GeometrySegmentInfo> GetCircularCurveSegmentInfo(CircularCurve curve, int startIndex = 0, string ringId = null, CircularCurve curveForPositions = null)
        {
            var segments = new List<GeometrySegmentInfo>();
            var points = curve.GetPoints(); // for length/radius calculations
            var positionPoints = curveForPositions?.GetPoints() ?? points; // for positioning (e.g., zoomed-in)

            // The position points are indexed up to [2] below, so both lists need at least 3
            // points.
            if (points == null || points.Count < 3 || positionPoints.Count < 3)
                return segments;

            // A circular curve is made up of multiple arcs, each spanning 3 points
            if (points.Count == 3)
            {
                // Single arc
                var arc = new Arc(points[0], points[1], points[2]);

                // Calculate mid-midpoint for the arc for display using position points
                var posArc = new Arc(positionPoints[0], positionPoints[1], positionPoints[2]);
                var posCircle = posArc.Circle();
                var posAngle = posArc.Angle();
                var posMidAngle = posCircle.Center.AngleTo(posArc.Start);
                var posIsCCW = posArc.IsCounterClockwise();
                var posMidPoint = Arc.MidpointFromCircle(posCircle, posAngle, posMidAngle, posIsCCW);

                segments.Add(new GeometrySegmentInfo
                {
                    Type = SegmentType.Arc,
                    StartPoint = positionPoints.Count > 0 ? positionPoints[0] : points[0],
                    ControlPoint = positionPoints.Count > 1 ? positionPoints[1] : points[1],
                    EndPoint = positionPoints.Count > 2 ? positionPoints[2] : points[2],
                    Center = posMidPoint,
                    LengthInPixels = Convert.ToDouble(arc.Length()),
                    SegmentIndex = startIndex,
                    RingIdentifier = ringId
                });
            }
            else
            {
                // Multiple arcs
                int segmentCount = 0;
                for (int i = 0; i < points.Count - 2; i += 2)
                {
                    var arc = new Arc(points[i], points[i + 1], points[i + 2]);

                    // Calculate midpoint for THIS SPECIFIC arc - use position points for display
                    var posArcStart = i < positionPoints.Count ? positionPoints[i] : points[i];
                    var posArcControl = (i + 1) < positionPoints.Count ? positionPoints[i + 1] : points[i + 1];
                    var posArcEnd = (i + 2) < positionPoints.Count ? positionPoints[i + 2] : points[i + 2];
                    var posArc = new Arc(posArcStart, posArcControl, posArcEnd);
                    var posCircle = posArc.Circle();
                    var posAngle = posArc.Angle();
                    var posMidAngle = posCircle.Center.AngleTo(posArc.Start);
                    var posIsCCW = posArc.IsCounterClockwise();
                    var posMidPoint = Arc.MidpointFromCircle(posCircle, posAngle, posMidAngle, posIsCCW);

                    segments.Add(new GeometrySegmentInfo
                    {
                        Type = SegmentType.Arc,
                        StartPoint = i < positionPoints.Count ? positionPoints[i] : points[i],
                        ControlPoint = (i + 1) < positionPoints.Count ? positionPoints[i + 1] : points[i + 1],
                        EndPoint = (i + 2) < positionPoints.Count ? positionPoints[i + 2] : points[i + 2],
                        Center = posMidPoint,
                        LengthInPixels = Convert.ToDouble(arc.Length()),
                        SegmentIndex = startIndex + segmentCount,
                        RingIdentifier = ringId
                    });
                    segmentCount++;
                }
            }

            return segments;
        }

        /// <summary>
        /// Gets detailed information about each geometry in a geometry collection
        /// </summary>
        private static List<GeometrySegmentInfo> GetGeometryCollectionSegmentInfo(GeometryCollection collection, GeometryCollection collectionForPositions = null)
        {
            var allSegments = new List<GeometrySegmentInfo>();
            // Without a separate collection the geometry provides its own positions; a missing
            // position geometry for an index falls back the same way further down.
            var geometriesForPositions = collectionForPositions?.Geometries ?? collection.Geometries;

            for (int geomIndex = 0; geomIndex < collection.Geometries.Count; geomIndex++)
            {
                var geometry = collection.Geometries[geomIndex];
                var geometryForPositions = geomIndex < geometriesForPositions.Count
                    ? geometriesForPositions[geomIndex]
                    : null;

                var geomSegments = GetSegmentInfo(geometry, geometryForPositions);

                allSegments.AddRange(geomSegments);
            }

            return allSegments;
        }
    }
}
