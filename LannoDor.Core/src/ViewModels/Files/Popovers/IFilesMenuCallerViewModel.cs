using MvvmCross.ViewModels;
using System.Windows.Input;

namespace LannoDor.Core.ViewModels.Files.Popovers
{
    /// <summary>
    /// Indicate which methods a view model should implement before using the
    /// FilesMenuFactory
    /// </summary>
    public interface IFilesMenuCallerViewModel : IMvxViewModel
    {
        /// <summary>
        /// Returns the Open With context menu command
        /// </summary>
        ICommand OpenWithCommand { get; }

        /// <summary>
        /// Returns the Download File context menu command
        /// </summary>
        ICommand DownloadCommand { get; }

        /// <summary>
        /// Returns the Delete File context menu command
        /// </summary>
        ICommand DeleteFileCommand { get; }
    }
}
