/*
 * Wraps a Folder as a selectable, downloadable browse item, with offline state and download status
 * taken from an optional DownloadedItem.
 */
using LannoDor.Client.Entities;
using System;

namespace LannoDor.Core.ViewModels.Browse;

public class FolderItemViewModel : SelectableDownloadableItemViewModel
{
    public static FolderItemViewModel Create(Folder folder, DownloadedItem? downloadItem = null)
    {
        // Without a download item the folder is not offline and its status is None; any non-null
        // RootId marks it offline.
        return new FolderItemViewModel
        {
            Folder = folder,
            IsOffline = downloadItem?.RootId != null,
            DownloadStatus = downloadItem?.Status ?? DownloadStatus.None
        };
    }

    public override string GetName()
        => Folder?.Name;

    public override Guid GetId()
        => Folder.Id;

    public Folder Folder { get; private set; }

    public override Guid? GetParentFolderId() => Folder?.ParentFolderId ?? null;

    public override ItemType ItemType => ItemType.Folder;
}
