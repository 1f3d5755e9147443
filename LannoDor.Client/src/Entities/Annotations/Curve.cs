namespace LannoDor.Client.Entities.Annotations;

/// <summary>
/// A quadratic arc from P1 to P2 bent towards the control point CP.
/// </summary>
public class Curve
{
    public Point P1 { get; set; }

    public Point CP { get; set; }

    public Point P2 { get; set; }
}
