using Newtonsoft.Json;

namespace LannoDor.Client.Entities.Annotations;

/// <summary>
/// One drawn path of an annotation; an annotation's Path column holds its strokes as JSON.
/// </summary>
public class Stroke
{
    public Stroke()
    {
    }

    public Stroke(Point[] points)
    {
        Points = points;
    }

    public Point[] Points { get; set; } = [];

    [JsonIgnore]
    public Rectangle BoundingBox => Rectangle.FromStrokes([this]);

    /// <summary>
    /// Length of the path through its points, in document pixels.
    /// </summary>
    [JsonIgnore]
    public float Length
    {
        get
        {
            double length = 0;
            for (var i = 1; i < (Points?.Length ?? 0); i++)
            {
                var dx = Points[i].X - Points[i - 1].X;
                var dy = Points[i].Y - Points[i - 1].Y;
                length += Math.Sqrt(dx * dx + dy * dy);
            }
            return (float)length;
        }
    }
}
