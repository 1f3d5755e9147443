/*
 * Declares per-document layer visibility: reading hidden layer ids and updating visibility for
 * ordinary or smart path layers. Updates go either one layer at a time by document and layer id,
 * or in bulk from setting objects.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using LannoDor.Client.Entities;
using LannoDor.Core.Services.Entities;

namespace LannoDor.Core.Interfaces
{
    public interface IDocumentSettingService
    {
        Task<Guid[]> GetHiddenLayerIds(Guid documentId);
        Task UpdateLayerVisibility(Guid documentId, Guid layerId, bool visible);
        Task UpdateLayerVisibility(IEnumerable<LayerVisibilitySetting> layerVisibilitySettings);
        /// <summary>
        /// The bulk overload takes TakeoffSnapshotVisibilitySetting items rather than
        /// LayerVisibilitySetting.
        /// </summary>
        Task UpdateSmartPathLayerVisibility(IEnumerable<TakeoffSnapshotVisibilitySetting> takeoffLayerVisibilitySettings);
        Task UpdateSmartPathLayerVisibility(Guid documentId, Guid layerId, bool visible);
    }
}
