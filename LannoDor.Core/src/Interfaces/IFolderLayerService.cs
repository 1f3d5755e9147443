/*
 * Declares folder-layer access. Layers can be looked up by project with folder and document id
 * arrays, or by layer ids. It also covers per-layer and bulk visibility updates, adding a layer
 * from a LayerViewModel, and a per-project SyncDown.
 */
using LannoDor.Client.Entities;
using LannoDor.Core.ViewModels.Annotations;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace LannoDor.Core.Interfaces
{
    public interface IFolderLayerService
    {
        /// <summary>
        /// includeSubFolders defaults to true when callers leave it out.
        /// </summary>
        Task<IEnumerable<FolderLayer>> GetFolderLayers(Guid projectId, Guid[] folderIds, Guid[] documentIds, bool includeSubFolders = true);
        Task<List<FolderLayer>> GetFolderLayers(Guid[] folderLayerIds);
        Task<FolderLayer> GetFolderLayer(Guid folderLayerId);
        Task UpdateLayerVisibility(Guid folderLayerId, bool isVisible);
        Task UpdateLayersVisibility(Guid[] folderLayerIds, bool isVisible);
        Task<bool> GetLayerVisibility(Guid folderLayerId);
        Task AddNewFolderLayer(LayerViewModel layerViewModel);
        Task SyncDown(Guid projectId);
    }
}
