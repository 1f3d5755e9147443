/*
 * Wraps one ExportLayerPermission value as a selectable item, which the permission modal matches
 * against the stored flags.
 */
using LannoDor.Core.Services.Entities;

namespace LannoDor.Core.ViewModels.Browse.ExportDocument;

public class SelectableExportLayerPermissionViewModel : SelectableItemViewModel
{
    public ExportLayerPermission LayerPermission { get; private set; }

    public SelectableExportLayerPermissionViewModel(ExportLayerPermission layerPermission)
    {
        LayerPermission = layerPermission;
    }
}
