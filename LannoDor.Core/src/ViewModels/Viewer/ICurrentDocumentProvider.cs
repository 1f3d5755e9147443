using LannoDor.Client.Entities;

namespace LannoDor.Core.ViewModels.Viewer
{
    /// <summary>
    /// A service to give access to current displayed document.
    /// Not a real service, just an interface to get the current document from a view model that has the ViewerViewModel
    /// </summary>
    public interface ICurrentDocumentProvider
    {
        Document GetDocument();
    }
}
