/*
 * Wraps one document revision as a selectable, downloadable list item; its name, id and parent
 * folder all come from the Document it holds.
 */
using System;
using LannoDor.Client.Entities;

namespace LannoDor.Core.ViewModels.Browse;

public class CompareItemViewModel : SelectableDownloadableItemViewModel
{
    /// <summary>
    /// Must be set before any getter runs.
    /// </summary>
    public Document Document { get; set; }

    public bool IsCurrentlyDisplayedRevision { get; set; }

    public override string GetName()
    {
        return Document.VersionName;
    }

    public override Guid GetId()
    {
        return Document.Id;
    }

    public override Guid? GetParentFolderId()
    {
        return Document.ParentFolderId;
    }

    public override ItemType ItemType => ItemType.Document;
}
