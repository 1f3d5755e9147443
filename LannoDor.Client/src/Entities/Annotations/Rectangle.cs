/*
 * Represents an axis-aligned box stored as Left, Top, Width and Height, with Right, Bottom and
 * Size derived and left out of JSON. Constructors and factories build boxes from edges, corner
 * points, a corner and size, a center and size, other boxes or stroke points. Inflate, Translate
 * and division return new boxes and leave this one unchanged.
 */
using Newtonsoft.Json;

namespace LannoDor.Client.Entities.Annotations;

/// <summary>
/// An axis-aligned box in document pixels, built from its left, top, right and bottom edges.
/// </summary>
public class Rectangle
{
    public Rectangle()
    {
    }

    public Rectangle(int left, int top, int right, int bottom)
    {
        Left = left;
        Top = top;
        // Width and height come from edge differences, so swapped edges give negative sizes.
        Width = right - left;
        Height = bottom - top;
    }

    public Rectangle(Point topLeft, Point bottomRight) : this(topLeft.X, topLeft.Y, bottomRight.X, bottomRight.Y)
    {
    }

    public Rectangle(Point topLeft, Size size)
    {
        Left = topLeft.X;
        Top = topLeft.Y;
        // Math.Round rounds halves to even here, so 2.5 becomes 2 and 3.5 becomes 4.
        Width = (int)Math.Round(size.Width);
        Height = (int)Math.Round(size.Height);
    }

    public int Left { get; set; }

    public int Top { get; set; }

    public int Width { get; set; }

    public int Height { get; set; }

    [JsonIgnore]
    public int Right => Left + Width;

    [JsonIgnore]
    public int Bottom => Top + Height;

    [JsonIgnore]
    public Size Size => new Size(Width, Height);

    public Point TopLeft() => new Point(Left, Top);

    public Point BottomRight() => new Point(Right, Bottom);

    /// <summary>
    /// Integer division truncates: a box at Left 0 with Width 5 has center X 2.
    /// </summary>
    public Point Center() => new Point(Left + Width / 2, Top + Height / 2);

    public static Rectangle Empty() => new Rectangle(0, 0, 0, 0);

    public static Rectangle FromPointAndSize(Point center, Size size)
    {
        var width = (int)Math.Round(size.Width);
        var height = (int)Math.Round(size.Height);
        // Odd sizes put the extra pixel on the right: center X 10 with width 5 gives Left 8 and
        // Right 13.
        var left = center.X - width / 2;
        var top = center.Y - height / 2;
        return new Rectangle(left, top, left + width, top + height);
    }

    /// <summary>
    /// The smallest box holding all the given boxes; null ones are skipped.
    /// </summary>
    public static Rectangle FromRectangles(Rectangle[] rectangles)
    {
        // A null array, or one holding only nulls, gives Empty, a zero-size box at the origin.
        var boxes = rectangles?.Where(r => r != null).ToArray() ?? [];
        if (boxes.Length == 0)
            return Empty();
        return new Rectangle(boxes.Min(r => r.Left), boxes.Min(r => r.Top), boxes.Max(r => r.Right), boxes.Max(r => r.Bottom));
    }

    public static Rectangle FromStrokes(IEnumerable<Stroke> strokes)
    {
        // Null strokes and strokes with null Points are skipped; the box runs from the smallest to
        // the largest X and Y of the remaining points.
        var points = strokes?.Where(s => s?.Points != null).SelectMany(s => s.Points).ToArray() ?? [];
        if (points.Length == 0)
            return Empty();
        return new Rectangle(points.Min(p => p.X), points.Min(p => p.Y), points.Max(p => p.X), points.Max(p => p.Y));
    }

    /// <summary>
    /// The box with every edge divided, e.g. to go from the annotation viewport scale back to the
    /// document's.
    /// </summary>
    public static Rectangle operator /(Rectangle rectangle, int divisor) =>
        new Rectangle(rectangle.Left / divisor, rectangle.Top / divisor, rectangle.Right / divisor, rectangle.Bottom / divisor);

    public Rectangle Inflate(int amount) => new Rectangle(Left - amount, Top - amount, Right + amount, Bottom + amount);

    public Rectangle Translate(Point offset) => new Rectangle(Left + offset.X, Top + offset.Y, Right + offset.X, Bottom + offset.Y);

    /// <summary>
    /// Both Intersects tests include the edges, so a point on Right or a box that only touches
    /// Bottom counts as intersecting.
    /// </summary>
    public bool Intersects(Point point) =>
        point != null && point.X >= Left && point.X <= Right && point.Y >= Top && point.Y <= Bottom;

    public bool Intersects(Rectangle other) =>
        other != null && other.Left <= Right && other.Right >= Left && other.Top <= Bottom && other.Bottom >= Top;
}
