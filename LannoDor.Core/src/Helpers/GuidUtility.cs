using System.Security.Cryptography;
using System.Text;

namespace LannoDor.Core.Helpers;

/// <summary>
/// Name-based Guids (RFC 4122, version 5): the same namespace and name always give the same Guid.
/// </summary>
public static class GuidUtility
{
    public static Guid Create(Guid namespaceId, string name)
    {
        var namespaceBytes = namespaceId.ToByteArray();
        SwapByteOrder(namespaceBytes);

        var nameBytes = Encoding.UTF8.GetBytes(name);
        var hash = SHA1.HashData(namespaceBytes.Concat(nameBytes).ToArray());

        var guidBytes = new byte[16];
        Array.Copy(hash, guidBytes, 16);
        guidBytes[6] = (byte)((guidBytes[6] & 0x0F) | (5 << 4));
        guidBytes[8] = (byte)((guidBytes[8] & 0x3F) | 0x80);

        SwapByteOrder(guidBytes);
        return new Guid(guidBytes);
    }

    // Guid's byte array keeps its first three fields little-endian; RFC 4122 hashes them in
    // network order.
    private static void SwapByteOrder(byte[] guid)
    {
        (guid[0], guid[3]) = (guid[3], guid[0]);
        (guid[1], guid[2]) = (guid[2], guid[1]);
        (guid[4], guid[5]) = (guid[5], guid[4]);
        (guid[6], guid[7]) = (guid[7], guid[6]);
    }
}
