/*
 * Converts a highlight's relative position and size into a pixel rectangle on the document,
 * growing it to a minimum width and height while keeping its centre in place.
 */
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.SheetText;
using System.Drawing;

namespace LannoDor.Core.Extensions;

public static class SheetTextExtensions
{
    public static Rectangle ComputeHighlightArea(this ISheetText highlight,
                                               Document document,
                                               float minimumWidth,
                                               float minimumHeight)
    {
        var width = highlight.Width * document.Width;
        var height = highlight.Height * document.Height;

        var adjustedWidth = (int)Math.Round(Math.Max(minimumWidth, width));
        var adjustedHeight = (int)Math.Round(Math.Max(minimumHeight, height));
        // Shifts left by half the added width to keep the centre. Example: a relative width giving
        // 10 px with a minimum of 20 gives adjustedWidth 20, and X moves 5 px left.
        var adjustedX = (int)Math.Round((highlight.X * document.Width) - (Math.Max(0, adjustedWidth - width) * 0.5f));
        var adjustedY = (int)Math.Round((highlight.Y * document.Height) - (Math.Max(0, adjustedHeight - height) * 0.5f));

        return new Rectangle(adjustedX, adjustedY, adjustedWidth, adjustedHeight);
    }
}
