/*
 * Formats points as comma-separated 'x y' pairs in the invariant culture, for example '0 0, 1 2';
 * an empty list gives an empty string.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LannoDor.Core.Helpers.Geometries
{
    public static class PointsExtensions
    {
        public static string Wkt(this List<Point> points)
        {
            return string.Join(", ", points.Select(p => FormattableString.Invariant($"{p.X} {p.Y}")).ToList());
        }
    }
}
