/*
 * Presentation hint to share an image, given either as a file path or as raw bytes.
 */
using MvvmCross.ViewModels;

namespace LannoDor.Core.PresentationHints;

public class ShowShareImagePopoverViewModelHint : MvxPresentationHint
{
    /// <summary>
    /// Sets only ImagePath, so ImageData stays null.
    /// </summary>
    public ShowShareImagePopoverViewModelHint(object originatingView, string imagePath) : base()
    {
        OriginatingView = originatingView;
        ImagePath = imagePath;
    }

    /// <summary>
    /// Sets only ImageData, so ImagePath stays null.
    /// </summary>
    public ShowShareImagePopoverViewModelHint(object originatingView, byte[] imageData) : base()
    {
        OriginatingView = originatingView;
        ImageData = imageData;
    }

    public string ImagePath { get; }
    public byte[] ImageData { get; }

    public object OriginatingView { get; }
}
