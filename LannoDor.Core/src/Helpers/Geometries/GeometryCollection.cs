/*
 * Groups geometries under one IWellknown, writing them as GEOMETRYCOLLECTION text with members
 * joined by ", ". Its type is reported as LinearWithDrop. Scale builds a new collection by scaling
 * each member. The Add overloads append in place to the list passed at construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LannoDor.Core.Helpers.Geometries
{
    public class GeometryCollection(List<IWellknown> geometries) : IWellknown
    {
        /// <summary>
        /// The constructor's list is kept by reference, so Add also changes the caller's list.
        /// </summary>
        public List<IWellknown> Geometries { get; private set; } = geometries;

        public GeometryCollection(params IWellknown[] geometries) : this(geometries.ToList())
        {
        }

        public IWellknown Scale(decimal x, decimal y)
        {
            return new GeometryCollection(Geometries.Select(g => g.Scale(x, y)).ToList());
        }

        public string Wkt()
        {
            return $"GEOMETRYCOLLECTION({String.Join(", ", Geometries.Select(g => g.Wkt()))})";
        }

        public WellknownType GetWellknownType()
        {
            return WellknownType.LinearWithDrop;
        }

        public void Add(IWellknown w)
        {
            Geometries.Add(w);
        }

        /// <summary>
        /// Points and line strings are appended individually, not as one nested geometry.
        /// </summary>
        public void Add(List<Point> points)
        {
            Geometries.AddRange(points);
        }
        
        public void Add(List<ILineString> lines)
        {
            Geometries.AddRange(lines);
        }
    }
}
