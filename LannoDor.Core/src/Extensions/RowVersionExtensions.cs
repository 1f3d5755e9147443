using System.Buffers.Binary;

namespace LannoDor.Core.Extensions;

/// <summary>
/// Row versions travel as 8 big-endian bytes.
/// </summary>
public static class RowVersionExtensions
{
    public static byte[] ToBigEndian(this ulong value)
    {
        var bytes = new byte[sizeof(ulong)];
        BinaryPrimitives.WriteUInt64BigEndian(bytes, value);
        return bytes;
    }

    /// <summary>
    /// A missing row version reads as 0.
    /// </summary>
    public static ulong FromBigEndian(this byte[] bytes)
    {
        return bytes == null || bytes.Length == 0 ? 0 : BinaryPrimitives.ReadUInt64BigEndian(bytes);
    }
}
