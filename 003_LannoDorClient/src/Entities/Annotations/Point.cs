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

    public static Point operator +(Point a, Point b) => new Point(a.X + b.X, a.Y + b.Y);

    public static Point operator -(Point a, Point b) => new Point(a.X - b.X, a.Y - b.Y);

    public static Point operator -(Point a) => new Point(-a.X, -a.Y);

    public override string ToString() => $"{X},{Y}";
}
