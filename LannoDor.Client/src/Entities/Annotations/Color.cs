/*
 * Represents a mutable RGB color with value equality, and converts it to and from a packed int
 * 0xRRGGBB and a #RRGGBB hex string.
 */
namespace LannoDor.Client.Entities.Annotations;

/// <summary>
/// An opaque RGB color; stored in the annotation tables as an int 0xRRGGBB.
/// </summary>
public class Color : IEquatable<Color>
{
    public Color()
    {
    }

    public Color(byte r, byte g, byte b)
    {
        R = r;
        G = g;
        B = b;
    }

    public byte R { get; set; }

    public byte G { get; set; }

    public byte B { get; set; }

    /// <summary>
    /// Each access builds a new instance, so a caller may change R, G or B without affecting other
    /// callers.
    /// </summary>
    public static Color Red => new Color(255, 0, 0);

    public static Color Black => new Color(0, 0, 0);

    /// <summary>
    /// The colors offered in the color selector, four to a row.
    /// </summary>
    public static IReadOnlyList<Color> Presets { get; } = new[]
    {
        new Color(255, 0, 0), new Color(255, 128, 0), new Color(255, 255, 0), new Color(0, 176, 80),
        new Color(0, 176, 240), new Color(0, 0, 255), new Color(112, 48, 160), new Color(255, 0, 255),
        new Color(0, 0, 0), new Color(128, 128, 128), new Color(192, 192, 192), new Color(255, 255, 255),
    };

    /// <summary>
    /// Bits above the low 24 are dropped: 0x01FF8000 gives R 255, G 128, B 0.
    /// </summary>
    public static Color FromInt(int value) => new Color((byte)((value >> 16) & 0xFF), (byte)((value >> 8) & 0xFF), (byte)(value & 0xFF));

    public int ToInt() => (R << 16) | (G << 8) | B;

    public string ToHex() => $"#{R:X2}{G:X2}{B:X2}";

    public bool Equals(Color other) => other is not null && other.R == R && other.G == G && other.B == B;

    public override bool Equals(object obj) => Equals(obj as Color);

    /// <summary>
    /// Hashes by the packed value, which agrees with Equals because equal colors pack to the same
    /// int.
    /// </summary>
    public override int GetHashCode() => ToInt();

    /// <summary>
    /// Null-aware: two nulls compare equal, and a null and a color do not.
    /// </summary>
    public static bool operator ==(Color a, Color b) => a is null ? b is null : a.Equals(b);

    public static bool operator !=(Color a, Color b) => !(a == b);
}
