using System;

namespace LannoDor.Core.Helpers
{
    /// <summary>
    /// Pure geometry for the "pin + number box" marker, in design units. The tip is the point on
    /// the page; the number box extends to the right of the pin. No platform types.
    /// </summary>
    public static class WorkflowPinGeometry
    {
        /// <summary>
        /// All values are design units, multiplied by the caller's unit in Bounds.
        /// </summary>
        public const double PinWidth = 22.0;
        public const double PinHeight = 28.0;

        /// <summary>Tip position relative to the pin's top-left corner.</summary>
        public const double TipX = 11.0;
        /// <summary>
        /// The tip sits at the bottom centre of the pin, so the marker hangs above its point.
        /// </summary>
        public const double TipY = 28.0;

        public const double CircleRadius = 11.0;

        /// <summary>
        /// The number box starts where the pin ends, since NumberBoxLeft equals PinWidth.
        /// </summary>
        public const double NumberBoxLeft = 22.0;
        public const double NumberBoxHeight = 20.0;
        public const double NumberBoxTop = 1.0;
        /// <summary>
        /// For example, text 40 wide plus padding 8 gives 48, which is raised to 58. Text 60 wide
        /// gives a box 68 wide and a marker 90 wide.
        /// </summary>
        public const double NumberBoxMinWidth = 58.0;

        /// <summary>Horizontal padding added to the number text inside the number box.</summary>
        public const double NumberBoxTextPadding = 8.0;

        public const double IconSize = 13.2;
        public const double IconLeft = 4.4;
        public const double IconTop = 4.4;

        /// <summary>
        /// Pixel size of the snapshot frame, fixed as integers rather than design units.
        /// </summary>
        public const int SnapshotFrameWidth = 310;
        public const int SnapshotFrameHeight = 220;

        /// <summary>Number-box width: the text plus padding, never below the minimum width.</summary>
        public static double NumberBoxWidth(double textWidth)
            => Math.Max(textWidth + NumberBoxTextPadding, NumberBoxMinWidth);

        /// <summary>Total marker width: the pin followed by the number box.</summary>
        public static double MarkerWidth(double textWidth)
            => NumberBoxLeft + NumberBoxWidth(textWidth);

        /// <summary>
        /// Bounds of the marker whose tip is at (<paramref name="tipX"/>, <paramref name="tipY"/>),
        /// scaled by <paramref name="unit"/>.
        /// </summary>
        public static (double X, double Y, double Width, double Height) Bounds(double tipX, double tipY, double markerWidth, double unit)
            => (
                tipX - TipX * unit,
                tipY - TipY * unit,
                markerWidth * unit,
                PinHeight * unit);
    }
}
