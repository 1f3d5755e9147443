/*
 * Origin of a browse list: Document (0), Folder or Project.
 */
namespace LannoDor.Core.ViewModels
{
    public enum BrowseListSource
    {
        Document,
        Folder,
        Project
    }
}
