namespace LannoDor.Core.Extensions;

public static class MathExtensions
{
    public static double DegreesToRadians(this double degrees) => degrees * Math.PI / 180.0;
}
