using System;
using LannoDor.Client.Entities.Annotations;

namespace LannoDor.Core.ViewModels.Annotations;

/// <summary>
/// Identifies which point of which stroke of an annotation a touch landed on; a default instance
/// with an empty annotation id stands for "nothing hit".
/// </summary>
public class TouchedPoint
{
    public TouchedPoint(
        Guid annotationid,
        int strokeIndex,
        int pointIndex,
        float distance = 1)
    {
        AnnotationId = annotationid;
        StrokeIndex = strokeIndex;
        PointIndex = pointIndex;
        // Defaults to 1 when the caller does not measure how far the touch was from the point.
        Distance = distance;
    }

    /// <summary>
    /// The id of the annotation the point is touching
    /// </summary>
    public Guid AnnotationId { get; set; }

    /// <summary>
    /// The index of the stroke where the touched point is located
    /// </summary>
    public int StrokeIndex { get; set; }

    /// <summary>
    /// The index of the point within stroke where the touched point is located
    /// </summary>
    public int PointIndex { get; set; }

    /// <summary>
    /// The distance between the touched point and the clicked point
    /// because some annotations don't really touch their borders
    /// </summary>
    public float Distance { get; set; }

    public Point GrabOffset { get; set; } = new();

    /// <summary>
    /// Only the annotation id decides emptiness; stroke and point indexes are not checked.
    /// </summary>
    public bool IsEmpty()
    {
        return AnnotationId == Guid.Empty;
    }
}
