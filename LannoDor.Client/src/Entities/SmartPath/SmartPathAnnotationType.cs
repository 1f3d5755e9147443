/*
 * The kind of shape a takeoff markup or measured geometry is; SmartPathAnnotation and
 * SmartPathGeometry both store it.
 */
namespace LannoDor.Client.Entities.SmartPath;

public enum SmartPathAnnotationType
{
    Area,
    Callout,
    Cloud,
    CloudArea,
    Comment,
    Count,
    Count1,
    Count2,
    Dimension,
    Ellipse,
    Issue,
    Line,
    LinearWithDrop,
    Marking,
    Multibox,
    PhotoArea,
    PoiMarker,
    PolyMarking,
    Polygon,
    Polyline,
    Rectangle,
    StickyNote,
}
