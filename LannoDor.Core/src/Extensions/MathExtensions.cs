namespace LannoDor.Core.Extensions;

public static class MathExtensions
{
    public static double DegreesToRadians(this double degrees) => degrees * Math.PI / 180.0;

    public static double DegreesToRadians(this float degrees) => DegreesToRadians((double)degrees);

    public static double DegreesToRadians(this int degrees) => DegreesToRadians((double)degrees);

    public static double RadiansToDegrees(this double radians) => radians * 180.0 / Math.PI;

    public static bool IsNaNOrInfinity(this float value) => float.IsNaN(value) || float.IsInfinity(value);
}
