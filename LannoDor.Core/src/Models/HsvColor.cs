/*
 * Immutable color value made of hue, saturation and brightness components.
 */
namespace LannoDor.Core.Models
{
    public readonly record struct HsvColor(double Hue, double Saturation, double Brightness);
}
