using System.Dynamic;
using System.Windows.Input;
using MvvmCross.ViewModels;

namespace LannoDor.Core.ViewModels.PhotosExplorer
{
    /// <summary>
    /// Indicate which methods a view model should implement before using the PhotoMenuFactory
    /// </summary>
    public interface IPhotoMenuViewModel : IMvxViewModel
    {
        /// <summary>
        /// Returns the delete photo context menu command
        /// </summary>
        ICommand DeletePhotoCommand { get; }

        /// <summary>
        /// Returns the edit photo context menu command
        /// </summary>
        ICommand EditPhotoCommand { get; }

        /// <summary>
        /// Returns the download photo context menu command
        /// </summary>
        ICommand DownloadPhotoCommand { get; }

        /// <summary>
        /// The extra parameter that could be used for some download related actions,
        /// for example, open with... command
        /// </summary>
        dynamic DownloadParameter { get; set; }
    }
}
