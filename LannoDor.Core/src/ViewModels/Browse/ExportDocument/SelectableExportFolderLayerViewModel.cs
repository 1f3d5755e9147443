/*
 * Wraps a FolderLayer as a selectable list item that exposes the layer's id and name and the
 * folder path the caller has resolved.
 */
using LannoDor.Client.Entities;

namespace LannoDor.Core.ViewModels.Browse.ExportDocument;

public class SelectableExportFolderLayerViewModel : SelectableItemViewModel
{
    private readonly FolderLayer _folderLayer;

    public SelectableExportFolderLayerViewModel(FolderLayer folderLayer, string path)
    {
        _folderLayer = folderLayer;
        Path = path;
    }

    public Guid Id => _folderLayer.Id;
    public string Name => _folderLayer.Name;
    public string Path { get; private set; }
}
