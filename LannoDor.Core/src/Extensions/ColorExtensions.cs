/*
 * Converts an int or a System.Drawing.Color into the annotation Color type; the System.Drawing
 * overload keeps red, green and blue and drops alpha.
 */
using LannoDor.Client.Entities.Annotations;

namespace LannoDor.Core.Extensions
{
    public static class ColorExtensions
    {
        public static Color ToColor(this int value)
        {
            return Color.FromInt(value);
        }

        public static Color ToColor(this System.Drawing.Color value)
        {
            return new Color(value.R, value.G, value.B);
        }
    }
}
