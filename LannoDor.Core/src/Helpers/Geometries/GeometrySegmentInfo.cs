/*
 * Plain property bag for one segment of a shape: its type, endpoints, control point, center,
 * length as a number and as text, and its index and ring identifier.
 */
namespace LannoDor.Core.Helpers.Geometries
{
    public class GeometrySegmentInfo
    {
        public SegmentType Type { get; set; }
        public Point StartPoint { get; set; }
        public Point EndPoint { get; set; }
        public Point ControlPoint { get; set; }
        public double LengthInPixels { get; set; }
        public string LengthInText { get; set; }
        public Point Center { get; set; }
        public int SegmentIndex { get; set; }
        public string RingIdentifier { get; set; }
    }
}
