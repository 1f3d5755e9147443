namespace LannoDor.Client.Entities.Annotations;

/// <summary>
/// A position in document pixels. Mutable: callers move points in place.
/// </summary>
public class Point
{
    public Point()
    {
    }

    public Point(int x, int y)
    {
        X = x;
        Y = y;
    }

    /// <summary>
    /// Fractional coordinates are rounded to the nearest pixel.
    /// </summary>
    public Point(float x, float y) : this((int)Math.Round(x), (int)Math.Round(y))
    {
    }

    public Point(double x, double y) : this((int)Math.Round(x), (int)Math.Round(y))
    {
    }

    public Point(Point point) : this(point.X, point.Y)
    {
    }

    public int X { get; set; }

    public int Y { get; set; }

    public void Set(int x, int y)
    {
        X = x;
        Y = y;
    }

    public void Set(double x, double y) => Set((int)Math.Round(x), (int)Math.Round(y));

    /// <summary>
    /// The offset that moves other onto this point.
    /// </summary>
    public Point Delta(Point other) => new Point(X - other.X, Y - other.Y);

    /// <summary>
    /// The length of this point taken as an offset from the origin.
    /// </summary>
    public double Hypotenuse() => Math.Sqrt((double)X * X + (double)Y * Y);

    /// <summary>
    /// Whether a touch at (x, y) lands on this point: within the handle radius, 25 pixels at
    /// handle scale 1, which shrinks as the view zooms in (scale).
    /// </summary>
    public bool TouchAt(int x, int y, float scale, float handleScale)
    {
        var radius = 25 * handleScale / (scale == 0 ? 1 : scale);
        var dx = (double)x - X;
        var dy = (double)y - Y;
        return dx * dx + dy * dy <= radius * radius;
    }

    /// <summary>
    /// This point turned by angle degrees around the center of the rectangle.
    /// </summary>
    public Point RotateInRectangle(double angle, Rectangle rectangle)
    {
        var center = rectangle.Center();
        var radians = angle * Math.PI / 180;
        var cos = Math.Cos(radians);
        var sin = Math.Sin(radians);
        var dx = X - center.X;
        var dy = Y - center.Y;
        return new Point(center.X + dx * cos - dy * sin, center.Y + dx * sin + dy * cos);
    }

    public static Point operator +(Point a, Point b) => new Point(a.X + b.X, a.Y + b.Y);

    public static Point operator -(Point a, Point b) => new Point(a.X - b.X, a.Y - b.Y);

    public static Point operator -(Point a) => new Point(-a.X, -a.Y);

    public void Deconstruct(out int x, out int y)
    {
        x = X;
        y = Y;
    }

    public override string ToString() => $"{X},{Y}";
}
