using MvvmCross.ViewModels;
using System.Windows.Input;

namespace LannoDor.Core.ViewModels.Documents.Popovers
{
    /// <summary>
    /// Indicate which methods a view model should implement before using the
    /// DocumentMenuFactory
    /// </summary>
    public interface IDocumentMenuCallerViewModel : IMvxViewModel
    {
        /// <summary>
        /// If the document is read only (in the same folder as the original
        /// document) we should only allow the view and download actions
        /// </summary>
        bool IsReadOnly { get; }

        /// <summary>
        /// If the document has restricted access (external users on client solution) we should not allow the download action
        /// </summary>
        bool IsRestrictedAccess { get; }

        /// <summary>
        /// Returns the context menu command
        /// </summary>
        ICommand ContextMenuCommand { get; }

        /// <summary>
        /// If the view model can interact with the viewer
        /// </summary>
        /// <value>True if should show buttons related to the viewer, false if not</value>
        bool IsViewerSupported { get; }
    }
}
