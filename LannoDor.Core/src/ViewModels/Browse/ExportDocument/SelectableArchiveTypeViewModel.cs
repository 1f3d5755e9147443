/*
 * Wraps one ArchiveType as a selectable list item for the archive type modal.
 */
using LannoDor.Client.Entities;

namespace LannoDor.Core.ViewModels.Browse.ExportDocument;

public class SelectableArchiveTypeViewModel : SelectableItemViewModel
{
    public ArchiveType ArchiveType { get; private set; }

    public SelectableArchiveTypeViewModel(ArchiveType archiveType)
    {
        ArchiveType = archiveType;
    }
}
