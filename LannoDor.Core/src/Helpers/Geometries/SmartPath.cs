/*
 * Turns a closed polygon into a list of arc descriptions that trace a cloud-like outline.
 * PolygonCloudArcs converts the input to vectors and pulls each vertex inward with InsetRing.
 * ScallopRing then walks the inset ring and, for each vertex, emits an optional corner arc
 * followed by evenly sized half-circle scallops along the edge that starts there. Both steps call
 * BuildEdges and CornerRadii, so directions, outward normals and corner sizes are recomputed from
 * whichever ring each step receives. Normals are chosen with a point-in-polygon test instead of
 * assuming a winding order.
 */
#nullable disable
using System;
using System.Collections.Generic;

namespace LannoDor.Core.Helpers.Geometries
{
    /// <summary>
    /// One arc of the outline. Cx/Cy is its anchor: a ring vertex for corner arcs, or a point on
    /// the edge for edge scallops. StartAngle and EndAngle are atan2 directions in radians, and
    /// ApexX/ApexY is the anchor pushed outward by Radius.
    /// </summary>
    public readonly struct CloudScallop
    {
        public double Cx { get; }
        public double Cy { get; }
        public double Radius { get; }
        public double StartAngle { get; }
        public double EndAngle { get; }
        public double ApexX { get; }
        public double ApexY { get; }

        public CloudScallop(double cx, double cy, double radius, double startAngle, double endAngle,
            double apexX, double apexY)
        {
            Cx = cx;
            Cy = cy;
            Radius = radius;
            StartAngle = startAngle;
            EndAngle = endAngle;
            ApexX = apexX;
            ApexY = apexY;
        }
    }

    public static class SmartPathCloudScallops
    {
        readonly struct Vec
        {
            public readonly double X, Y;
            public Vec(double x, double y) { X = x; Y = y; }
        }

        /// <summary>
        /// An edge from A to the next vertex: Ux/Uy is its unit direction (zero for a zero-length
        /// edge), Len is its length, and Nx/Ny is its unit outward normal.
        /// </summary>
        readonly struct Edge
        {
            public readonly Vec A;
            public readonly double Ux, Uy, Len, Nx, Ny;
            public Edge(Vec a, double ux, double uy, double len, double nx, double ny)
            {
                A = a; Ux = ux; Uy = uy; Len = len; Nx = nx; Ny = ny;
            }
        }

        /// <summary>
        /// Returns an empty list for null input, fewer than three vertices, or a radius that is not
        /// positive. The last point connects back to the first, so a repeated closing point becomes
        /// a zero-length edge with a zero normal.
        /// </summary>
        public static List<CloudScallop> PolygonCloudArcs(
            IReadOnlyList<(double X, double Y)> points, double radius)
        {
            if (points == null || points.Count < 3 || radius <= 0) return new List<CloudScallop>();
            var v = new Vec[points.Count];
            for (int i = 0; i < points.Count; i++) v[i] = new Vec(points[i].X, points[i].Y);
            // The scallops are laid on the inset ring, not on the input points, and the same
            // radius is passed to both steps.
            return ScallopRing(InsetRing(v, radius), radius);
        }

        // Point-in-polygon via ray casting (horizontal ray). Counts edges crossed to the
        // right of px; an odd count means the point is inside. Used to verify a candidate
        // normal direction points inward.
        static bool IsInside(Vec point, Vec[] polygon)
        {
            bool inside = false;
            for (int i = 0, j = polygon.Length - 1; i < polygon.Length; j = i++)
            {
                var a = polygon[i]; var b = polygon[j];
                // Only edges that cross the horizontal line through the point are counted, which
                // also ensures b.Y differs from a.Y for the division below.
                if ((a.Y > point.Y) != (b.Y > point.Y))
                {
                    double xCross = (b.X - a.X) * (point.Y - a.Y) / (b.Y - a.Y) + a.X;
                    if (point.X < xCross) inside = !inside;
                }
            }
            return inside;
        }

        // Outward normal for CCW ring.
        // Candidate A: CCW interior-left normal  = (-uy, ux) — points INWARD
        // Candidate B: CW exterior-left normal   = ( uy, -ux) — points OUTWARD
        // We test which candidate sits outside the polygon via ray cast at the edge midpoint.
        static Vec OutwardNormal(Vec a, Vec b, double ux, double uy, Vec[] polygon)
        {
            var mid = new Vec((a.X + b.X) / 2, (a.Y + b.Y) / 2);
            var candidateA = new Vec(-uy, ux);
            // The probe is the edge midpoint moved 0.001 units along the left normal; if the probe
            // is inside, the right normal is the outward one. For a zero-length edge both
            // candidates are (0, 0).
            var testPoint = new Vec(mid.X + candidateA.X * 0.001, mid.Y + candidateA.Y * 0.001);
            return IsInside(testPoint, polygon) ? new Vec(uy, -ux) : candidateA;
        }

        /// <summary>
        /// Edge i runs from points[i] to points[(i + 1) % n], so the last edge closes the ring back
        /// to the first point. Each normal costs a full point-in-polygon pass, which makes this
        /// quadratic in the number of vertices.
        /// </summary>
        static Edge[] BuildEdges(Vec[] points)
        {
            int n = points.Length;
            var edges = new Edge[n];
            for (int i = 0; i < n; i++)
            {
                var a = points[i]; var b = points[(i + 1) % n];
                double dx = b.X - a.X, dy = b.Y - a.Y;
                double len = Math.Sqrt(dx * dx + dy * dy);
                double ux = len == 0 ? 0 : dx / len;
                double uy = len == 0 ? 0 : dy / len;
                var nn = OutwardNormal(a, b, ux, uy, points);
                edges[i] = new Edge(a, ux, uy, len, nn.X, nn.Y);
            }
            return edges;
        }

        /// <summary>
        /// The corner size at vertex i is the radius capped at half the shorter adjacent edge, so
        /// two neighbouring corners never claim more than a whole edge. It is zero when the two
        /// outward normals cancel (their sum is shorter than 1e-6), as at a hairpin where the ring
        /// doubles back or between zero-length edges. Example: radius 2 with adjacent edges of
        /// length 10 and 3 gives min(2, 5, 1.5) = 1.5.
        /// </summary>
        static double[] CornerRadii(Vec[] points, Edge[] edges, double radius)
        {
            int n = points.Length;
            var cr = new double[n];
            for (int i = 0; i < n; i++)
            {
                var prev = edges[(i - 1 + n) % n]; var next = edges[i];
                double rx = prev.Nx + next.Nx, ry = prev.Ny + next.Ny;
                double rlen = Math.Sqrt(rx * rx + ry * ry);
                cr[i] = rlen < 1e-6 ? 0 : Math.Min(radius, Math.Min(prev.Len / 2, next.Len / 2));
            }
            return cr;
        }

        /// <summary>
        /// Moves each vertex against the sum of its two outward normals, which means inward along
        /// the corner bisector, by that corner's size; vertices whose normals cancel stay put.
        /// Example: at a right angle with outward normals (-1, 0) and (0, -1) and size 2, the sum
        /// normalises to about (-0.707, -0.707), so the vertex moves by about (+1.414, +1.414).
        /// </summary>
        static Vec[] InsetRing(Vec[] points, double radius)
        {
            int n = points.Length;
            var edges = BuildEdges(points);
            var cr = CornerRadii(points, edges, radius);
            var inset = new Vec[n];
            for (int i = 0; i < n; i++)
            {
                var p = points[i];
                var prev = edges[(i - 1 + n) % n]; var next = edges[i];
                double rx = prev.Nx + next.Nx, ry = prev.Ny + next.Ny;
                double rlen = Math.Sqrt(rx * rx + ry * ry);
                if (rlen < 1e-6) { inset[i] = p; continue; }
                double d = cr[i];
                inset[i] = new Vec(p.X - rx / rlen * d, p.Y - ry / rlen * d);
            }
            return inset;
        }

        /// <summary>
        /// Edges, normals and corner sizes are recomputed for the inset ring, so they can differ
        /// from the ones used to build it. Results come out in ring order: for each vertex, its
        /// corner arc first, then the scallops of the edge that leaves it.
        /// </summary>
        static List<CloudScallop> ScallopRing(Vec[] points, double radius)
        {
            int n = points.Length;
            var edges = BuildEdges(points);
            var cr = CornerRadii(points, edges, radius);
            var result = new List<CloudScallop>();

            for (int i = 0; i < n; i++)
            {
                var vertex = points[i];
                var prev = edges[(i - 1 + n) % n];
                var next = edges[i];

                // Corner arc: centered at inset vertex, sweeping interior-now across to interior-next.
                double d = cr[i];
                // rlen is nonzero here, because CornerRadii returns a size above zero only when
                // the normals did not cancel; the apex is the vertex pushed d along the normalised
                // normal sum.
                if (d > 0)
                {
                    double rx = prev.Nx + next.Nx, ry = prev.Ny + next.Ny;
                    double rlen = Math.Sqrt(rx * rx + ry * ry);
                    double cx = vertex.X + rx / rlen * d;
                    double cy = vertex.Y + ry / rlen * d;
                    // The corner arc runs from the direction pointing back along the incoming edge
                    // to the direction along the outgoing edge.
                    double startAngle = Math.Atan2(-prev.Uy, -prev.Ux);
                    double endAngle = Math.Atan2(next.Uy, next.Ux);
                    result.Add(new CloudScallop(vertex.X, vertex.Y, d, startAngle, endAngle, cx, cy));
                }

                // Edge scallops.
                double dA = cr[i];
                // Edge scallops fill only the stretch of the outgoing edge between this vertex's
                // corner size and the next vertex's corner size; the edge is skipped when the
                // corners leave nothing.
                double dB = next.Len - cr[(i + 1) % n];
                double sideLen = dB - dA;
                if (sideLen <= 0) continue;

                // The stretch is split into pieces about one diameter long, with at least one
                // piece; Math.Round uses banker's rounding. Example: a stretch of 10 with radius 2
                // gives Round(2.5) = 2 pieces of 5, so each scallop has radius 2.5 and is anchored
                // 2.5 and 7.5 along the stretch.
                int count = Math.Max(1, (int)Math.Round(sideLen / (radius * 2)));
                double segLen = sideLen / count;
                double arcR = segLen / 2;
                // Each edge scallop is a half circle from the edge's backward direction to its
                // forward direction, anchored at its piece's midpoint on the edge, with the apex
                // pushed outward by arcR.
                double edgeStartAngle = Math.Atan2(-next.Uy, -next.Ux);
                double edgeEndAngle = Math.Atan2(next.Uy, next.Ux);

                for (int s = 0; s < count; s++)
                {
                    double along = dA + (s + 0.5) * segLen;
                    double bx = next.A.X + next.Ux * along;
                    double by = next.A.Y + next.Uy * along;
                    double ax = bx + next.Nx * arcR;
                    double ay = by + next.Ny * arcR;
                    result.Add(new CloudScallop(bx, by, arcR, edgeStartAngle, edgeEndAngle, ax, ay));
                }
            }

            return result;
        }
    }
}
