using System.Linq;
using LannoDor.Client.Entities.Annotations;

namespace LannoDor.Core.Helpers
{
    /// <summary>
    /// The absolute stroke width and total length of the dash rendering of one icon box —
    /// the icon-scale sibling of <see cref="LineDashPattern"/>. Lets the line style icons
    /// draw the same pattern at every box size: the pattern is fitted to the available
    /// width as a whole number of repeats.
    /// </summary>
    public sealed class LineStyleIcon
    {
        /// <summary>
        /// Stroke width as a fraction of the icon box.
        /// </summary>
        public const float StrokeWidthRatio = 0.075f;

        /// <summary>
        /// Usable fraction of the icon width.
        /// </summary>
        public const float UsableWidthRatio = 0.85f;

        private LineStyleIcon(float strokeWidth, float length, float pathLength, float[] dashes, LineCapKind cap)
        {
            StrokeWidth = strokeWidth;
            Length = length;
            PathLength = pathLength;
            Dashes = dashes;
            Cap = cap;
        }

        /// <summary>The absolute stroke width (icon units).</summary>
        public float StrokeWidth { get; }

        /// <summary>
        /// Total covered length: whole repeats of dash and gap, without the trailing gap.
        /// </summary>
        public float Length { get; }

        /// <summary>
        /// The path length to draw: <see cref="Length"/> for a solid line, otherwise
        /// <see cref="Length"/> plus half a gap.
        /// </summary>
        public float PathLength { get; }

        /// <summary>The dash/gap lengths, each scaled by <see cref="StrokeWidth"/> (icon units).</summary>
        public float[] Dashes { get; }

        /// <summary>The stroke end-cap.</summary>
        public LineCapKind Cap { get; }

        /// <summary>A solid line — one long dash, no broken segments.</summary>
        public bool IsSolid => Dashes.Length == 0;

        /// <summary>
        /// The icon rendering of <paramref name="lineStyle"/> in an icon box: the usable
        /// width is proportional to <paramref name="boxWidth"/>, the stroke width to
        /// <paramref name="boxHeight"/>.
        /// </summary>
        public static LineStyleIcon For(LineStyle lineStyle, float boxWidth, float boxHeight)
            => ForStroke(lineStyle, boxWidth * UsableWidthRatio, boxHeight * StrokeWidthRatio);

        /// <summary>
        /// The icon rendering of <paramref name="lineStyle"/> for an explicit usable
        /// width and stroke width.
        /// </summary>
        public static LineStyleIcon ForStroke(LineStyle lineStyle, float available, float strokeWidth)
        {
            LineDashPattern pattern = lineStyle.GetDashPattern();

            // A solid line is sized with the dashed template so its length matches the dashed icons.
            LineDashPattern template = pattern.IsSolid ? LineStyle.Dashed.GetDashPattern() : pattern;

            // Dashes[0] and Dashes[1] are read unchecked, so every non-solid pattern and the
            // dashed template need at least two entries. For Dotted, phase is 0, so one repeat is
            // just the 2.5-stroke gap.
            float phase = template.Dashes[0] * strokeWidth;
            float gap = template.Dashes[1] * strokeWidth;
            // Adding one gap to available counts the trailing gap that the last repeat drops.
            // Example: available 30, stroke 1, dashed 4+3 gives floor(33/7) = 4 repeats. A box too
            // narrow for one repeat still gets 1.
            int repeats = System.Math.Max(1, (int)System.Math.Floor((available + gap) / (phase + gap)));

            // Exactly 'repeats' full repeats from the first marker start to the last marker end.
            float length = repeats * (phase + gap) - gap;

            // Half a gap past the last marker end lets the final dash or dot be drawn in full even
            // with round caps. A solid line has no gaps, so it stops at length.
            float pathLength = pattern.IsSolid ? length : length + gap / 2;

            // The dashes come from the real pattern, not the template, so a solid icon keeps an
            // empty array and IsSolid stays true.
            return new LineStyleIcon(strokeWidth, length,
                                     pathLength,
                                     pattern.Dashes.Select(d => d * strokeWidth).ToArray(),
                                     pattern.Cap);
        }
    }

    /// <summary>
    /// The dash rendering of one <see cref="LineStyle"/> relative to the stroke width
    /// (see <see cref="LineStyleRules.GetDashPattern"/>).
    /// </summary>
    public sealed class LineDashPattern
    {
        /// <summary>
        /// The array is kept as given, not copied, so callers must not change it afterwards.
        /// </summary>
        public LineDashPattern(float[] dashes, LineCapKind cap)
        {
            Dashes = dashes;
            Cap = cap;
        }

        /// <summary>
        /// Dash/gap lengths in stroke-width units; empty means solid.
        /// </summary>
        public float[] Dashes { get; }

        /// <summary>
        /// How each stroke segment is capped.
        /// </summary>
        public LineCapKind Cap { get; }

        /// <summary>A solid line — one long dash, no broken segments.</summary>
        public bool IsSolid => Dashes.Length == 0;

        /// <summary>The solid pattern.</summary>
        public static readonly LineDashPattern None = new LineDashPattern(new float[0], LineCapKind.Default);
    }

    /// <summary>
    /// The single source of the line style rules: which annotation types take a line
    /// style, and the dash rendering of each style.
    /// </summary>
    public static class LineStyleRules
    {
        /// <summary>
        /// The annotation types whose line responds to the selected style.
        /// </summary>
        public static bool TakesLineStyle(this AnnotationType type)
        {
            // Any type not listed here, including values added to the enum later, takes no line
            // style.
            switch (type)
            {
                case AnnotationType.Horizontal:
                case AnnotationType.Vertical:
                case AnnotationType.Line:
                case AnnotationType.ArrowLine:
                case AnnotationType.LineWithTicks:
                case AnnotationType.StaffLine:
                case AnnotationType.Length:
                case AnnotationType.Wave:
                case AnnotationType.Angle:
                case AnnotationType.Hook:
                case AnnotationType.Cross:
                case AnnotationType.Arrow:
                case AnnotationType.Scale:
                case AnnotationType.Scissors:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// The dash rendering of one style: Dashed 4+3 with butt caps, Dotted as
        /// zero-length round-capped dashes 2.5 apart, everything else solid.
        /// </summary>
        public static LineDashPattern GetDashPattern(this LineStyle style)
        {
            switch (style)
            {
                // The values are in stroke-width units, and ForStroke multiplies them by the
                // absolute stroke width.
                case LineStyle.Dashed:   return new LineDashPattern(new[] { 4f, 3f },          LineCapKind.Butt);
                // A zero-length dash with round caps draws a dot one stroke wide. The dots are 2.5
                // stroke widths apart, centre to centre.
                case LineStyle.Dotted:   return new LineDashPattern(new[] { 0f, 2.5f },        LineCapKind.Round);
                default:                 return LineDashPattern.None;
            }
        }

        /// <summary>
        /// The stored style → its <see cref="LineStyle"/>: a missing or unknown value falls
        /// back to <see cref="LineStyle.Solid"/>.
        /// </summary>
        public static LineStyle FromStored(int? value)
            => (LineStyle)(value.HasValue && System.Enum.IsDefined(typeof(LineStyle), value.Value)
                   ? value.Value : (int)LineStyle.Solid);
    }
}
