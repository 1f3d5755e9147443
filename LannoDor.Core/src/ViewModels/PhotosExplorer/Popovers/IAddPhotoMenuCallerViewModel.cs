using MvvmCross.ViewModels;
using System.Windows.Input;

namespace LannoDor.Core.ViewModels.PhotosExplorer.Popovers
{
    /// <summary>
    /// Indicate which methods a view model should implement before using the
    /// AddPhotoMenuFactory
    /// </summary>
    public interface IAddPhotoMenuCallerViewModel : IMvxViewModel
    {
        /// <summary>
        /// Returns the command to add a photo from camera
        /// </summary>
        ICommand AddPhotoFromCameraCommand { get; }

        /// <summary>
        /// Returns the command to add a photo from gallery
        /// </summary>
        ICommand AddPhotoFromGalleryCommand { get; }

        /// <summary>
        /// Returns the command to add a photo from file system
        /// </summary>
        ICommand AddPhotoFromFilesCommand { get; }
    }
}
