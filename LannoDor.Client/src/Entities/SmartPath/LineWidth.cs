namespace LannoDor.Client.Entities.SmartPath;

/// <summary>
/// How a takeoff geometry's line width is meant, as SmartPathGeometry.LineWidth stores it: a
/// plain on-screen thickness, a width in real-world units, or the width of a 3D volume.
/// </summary>
public enum LineWidth
{
    Default,
    RealWorld,
    Volume3D,
}
