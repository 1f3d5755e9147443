/*
 * Maps a pin from document coordinates onto a thumbnail. It returns a crop rectangle centered on
 * the pin, together with the pin's position inside that crop.
 */
using System;

namespace LannoDor.Core.Helpers
{
    public static class WorkflowPinCropHelper
    {
        public struct CropResult
        {
            public int X { get; set; }
            public int Y { get; set; }
            public int Width { get; set; }
            public int Height { get; set; }
            public int PinRelativeX { get; set; }
            public int PinRelativeY { get; set; }
        }

        public static CropResult CalculateCropRect(
            int pinX, int pinY,
            int documentWidth, int documentHeight,
            int thumbnailWidth, int thumbnailHeight,
            int cropWidth, int cropHeight)
        {
            // A non-positive document size returns an all-zero result.
            if (documentWidth <= 0 || documentHeight <= 0)
                return default;

            // The document is treated as twice its given size. For example, a pin at x = 500 on a
            // 1000-wide document with a 200-wide thumbnail lands at 500 × 200 / 2000 = 50.
            var effectiveDocWidth = documentWidth * 2f;
            var effectiveDocHeight = documentHeight * 2f;

            var scaleX = thumbnailWidth / effectiveDocWidth;
            var scaleY = thumbnailHeight / effectiveDocHeight;

            var actualCropWidth = Math.Min(cropWidth, thumbnailWidth);
            var actualCropHeight = Math.Min(cropHeight, thumbnailHeight);

            var thumbnailPinX = (int)(pinX * scaleX);
            var thumbnailPinY = (int)(pinY * scaleY);

            // The crop is not clamped, so it may start at negative coordinates, and the pin stays
            // at its center. With crop width 100 and pin x 50, X is 0 and PinRelativeX is 50.
            var cropX = thumbnailPinX - actualCropWidth / 2;
            var cropY = thumbnailPinY - actualCropHeight / 2;

            return new CropResult
            {
                X = cropX,
                Y = cropY,
                Width = actualCropWidth,
                Height = actualCropHeight,
                PinRelativeX = thumbnailPinX - cropX,
                PinRelativeY = thumbnailPinY - cropY
            };
        }
    }
}
