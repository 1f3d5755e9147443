using LannoDor.Client.Entities.Annotations;
using MathNet.Numerics.LinearAlgebra;

namespace LannoDor.Core.Extensions;

/// <summary>
/// 2D transforms on a 3x3 homogeneous matrix that maps column vectors (x, y, 1). Rotate and
/// RotateAround change the matrix in place: the new transform runs after the existing one.
/// </summary>
public static class MatrixExtensions
{
    public static void Rotate(this Matrix<double> matrix, double radians)
    {
        Rotation(radians).Multiply(matrix).CopyTo(matrix);
    }

    public static void RotateAround(this Matrix<double> matrix, double radians, Point center)
    {
        var toOrigin = Translation(-center.X, -center.Y);
        var back = Translation(center.X, center.Y);
        back.Multiply(Rotation(radians)).Multiply(toOrigin).Multiply(matrix).CopyTo(matrix);
    }

    public static Point Transform(this Matrix<double> matrix, Point point)
    {
        var result = matrix.Multiply(Vector<double>.Build.DenseOfArray(new double[] { point.X, point.Y, 1 }));
        return new Point(result[0], result[1]);
    }

    /// <summary>
    /// The bounding box of the rectangle's four transformed corners.
    /// </summary>
    public static Rectangle Transform(this Matrix<double> matrix, Rectangle rectangle)
    {
        var corners = new[]
        {
            matrix.Transform(new Point(rectangle.Left, rectangle.Top)),
            matrix.Transform(new Point(rectangle.Right, rectangle.Top)),
            matrix.Transform(new Point(rectangle.Right, rectangle.Bottom)),
            matrix.Transform(new Point(rectangle.Left, rectangle.Bottom)),
        };
        return new Rectangle(corners.Min(c => c.X), corners.Min(c => c.Y), corners.Max(c => c.X), corners.Max(c => c.Y));
    }

    private static Matrix<double> Rotation(double radians)
    {
        var cos = Math.Cos(radians);
        var sin = Math.Sin(radians);
        return Matrix<double>.Build.DenseOfArray(new[,]
        {
            { cos, -sin, 0 },
            { sin, cos, 0 },
            { 0, 0, 1d },
        });
    }

    private static Matrix<double> Translation(double x, double y)
    {
        return Matrix<double>.Build.DenseOfArray(new[,]
        {
            { 1, 0, x },
            { 0, 1, y },
            { 0, 0, 1d },
        });
    }
}
