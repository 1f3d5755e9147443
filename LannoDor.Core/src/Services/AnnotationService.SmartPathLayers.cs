/*
 * Manages smart-path takeoff layers and syncs annotations with the server. Deleting a layer, or
 * dropping the current user's share to VIEW, removes the layer from AllLayers and
 * _annotationManager and then recomputes the document's HasTakeoffs flag. Rename, visibility and
 * permission changes are written through _smartPathService. Snapshots are loaded with a filter for
 * the current user's permission and turned into SmartPathLayerViewModel objects, newest first.
 * Sync down starts with a sync up, and the public sync entry points reuse a pending task so
 * callers who overlap share one run.
 */
using System.Linq.Expressions;
using MvvmCross.Plugin.Messenger;
using LannoDor.Client;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.Annotations;
using LannoDor.Client.Entities.SmartPath;
using LannoDor.Client.Interfaces;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Messages;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.ViewModels.Annotations;
using LannoDor.Core.ViewModels.Viewer;
using LannoDor.Database;
using LannoDor.Database.Entities;
using LannoDor.Database.Extensions;
using LannoDor.Logging;
using LannoDor.Settings;

namespace LannoDor.Core.Services;

public partial class AnnotationService : IAnnotationService
{
    #region Save TakeOff Layer

    /// <summary>
    /// Returns silently if the service has no such snapshot or no loaded layer has that id; in
    /// either case nothing is deleted, locally or remotely.
    /// </summary>
    public async Task DeleteSmartPathLayer(Guid projectId, Guid takeoffSnapshotId)
    {
        var takeoffSnapshot = await _smartPathService.GetTakeoffSnapshot(projectId, takeoffSnapshotId);
        if (takeoffSnapshot == null)
        {
            return;
        }

        var layer = AllLayers.FirstOrDefault(x => x.Id == takeoffSnapshotId);
        if (layer is null)
        {
            return;
        }

        // Focus is cleared before the layer leaves the annotation manager, so no focused
        // annotation refers to a removed layer.
        UnselectFocusedAnnotation();
        _annotationManager.DeleteLayer(takeoffSnapshotId);

        // Must run before SaveDocumentHasTakeoff, which returns early while any
        // SmartPathLayerViewModel is still in AllLayers.
        AllLayers.Remove(layer);

        await _smartPathService.DeleteTakeoffSnapshot(takeoffSnapshot);
        await SaveDocumentHasTakeoff(projectId, layer.DocumentId);
    }

    public async Task RenameSmartPathLayer(Guid projectId, Guid takeoffSnapshotId, string newName)
    {
        var takeoffSnapshot = await _smartPathService.GetTakeoffSnapshot(projectId, takeoffSnapshotId);
        if (takeoffSnapshot == null)
        {
            return;
        }

        // The name is assigned only when it differs, but the update call below runs either way.
        if (takeoffSnapshot.Name != newName)
        {
            takeoffSnapshot.Name = newName;
        }

        await _smartPathService.UpdateTakeoffSnapshot(takeoffSnapshot);
    }

    public async Task UpdateSmartPathLayersVisibility(Guid takeoffSnapshotId, bool isVisible)
    {
        // Wraps the single id in a one-element array and uses the bulk overload.
        await UpdateSmartPathLayersVisibility([takeoffSnapshotId], isVisible);
    }

    public async Task UpdateSmartPathLayersVisibility(Guid[] takeoffSnapshotIds, bool isVisible)
    {
        await _smartPathService.UpdateSnapshotsVisibility(takeoffSnapshotIds, isVisible);
    }

    public async Task AddOrUpdateUsersToSmartPathLayerPermission(Guid projectId, Guid takeoffSnapshotId, Guid? documentId, Guid userId, SharedLayerPermission permission)
    {
        await AddOrUpdateUsersToSmartPathLayerPermission(projectId, takeoffSnapshotId, documentId, [userId], permission);
    }

    /// <summary>
    /// For each user, an existing permission entry is updated in place; otherwise a new entry is
    /// created. EDIT maps to Permission.EDIT, and every other SharedLayerPermission value maps to
    /// Permission.VIEW.
    /// </summary>
    public async Task AddOrUpdateUsersToSmartPathLayerPermission(Guid projectId, Guid takeoffSnapshotId, Guid? documentId, Guid[] userIds, SharedLayerPermission permission)
    {
        var takeoffSnapshotPermissions = await _smartPathService.GetTakeoffSnapshotPermissionsForSnapshot(projectId, takeoffSnapshotId);
        var userIdPermissions = takeoffSnapshotPermissions.Select(x => x.UserId).ToArray();

        var takeOffPermission = permission == SharedLayerPermission.EDIT ? Permission.EDIT : Permission.VIEW;

        foreach (var userId in userIds)
        {
            if (userIdPermissions.Contains(userId))
            {
                var takeoffSnapshotPermission = takeoffSnapshotPermissions.FirstOrDefault(p => p.UserId == userId);
                if (takeoffSnapshotPermission != null)
                {
                    takeoffSnapshotPermission.Permission = takeOffPermission;

                    await _smartPathService.UpdateTakeoffSnapshotPermissions(takeoffSnapshotPermission);
                }
            }
            else
            {
                await _smartPathService.CreateTakeoffSnapshotPermissions(projectId, takeoffSnapshotId, userId, takeOffPermission);
            }

            //If share made private and it's current user unshared, hide takeoff for them
            if (takeOffPermission == Permission.VIEW && documentId.HasValue && userId == _accountService.Account.Id)
            {
                // Mirrors DeleteSmartPathLayer locally but leaves the snapshot on the server. The
                // continue skips only this user, so the remaining users in userIds are still
                // processed.
                var layer = AllLayers.FirstOrDefault(x => x.Id == takeoffSnapshotId);
                if (layer is null)
                {
                    continue;
                }

                UnselectFocusedAnnotation();
                _annotationManager.DeleteLayer(takeoffSnapshotId);

                AllLayers.Remove(layer);

                await SaveDocumentHasTakeoff(projectId, documentId.Value);
            }
        }
    }

    //Update document DocumentHasTakeoff property to indicate if document has any takeoff layers saved
    private async Task SaveDocumentHasTakeoff(Guid projectId, Guid documentId)
    {
        //Check actual layer list first because snapshot version may have delay updating
        var hasRemainingTakeoffLayers = AllLayers.OfType<SmartPathLayerViewModel>().Any();
        // While any smart-path layer is still loaded, the flag is left as it is. Layers of other
        // types in AllLayers do not count.
        if (hasRemainingTakeoffLayers)
        {
            return;
        }

        //Get updated list of layers
        var userDb = await _db.GetUserDatabase(_accountService.Account);
        var documentRepo = await userDb.GetRepository<Document>();
        var document = await documentRepo.Find(documentId);
        if (document != null)
        {
            var snapshots = await GetTakeoffSnapshotsForDocument(projectId, documentId);
            // True only if some permitted snapshot has at least one geometry or annotation, and
            // null arrays count as empty. Example: one snapshot with 0 geometries and null
            // annotations plus one with 3 annotations gives true; only the first gives false.
            document.HasTakeoffs = snapshots.Any(s => s.Geometries?.Length > 0 || s.Annotations?.Length > 0);

            await documentRepo.Update(document);

            // Published after the repository update, so listeners see the stored value.
            _messenger.Publish(new DocumentTakeoffSnapshotUpdatedMessage(this, documentId, document.HasTakeoffs));
        }
    }

    /// <summary>
    /// Returns the document's snapshots without those the current user may not see. A null result
    /// from the service becomes an empty array.
    /// </summary>
    private async Task<TakeoffSnapshot[]> GetTakeoffSnapshotsForDocument(Guid projectId, Guid documentId, CancellationToken cancellationToken = default)
    {
        var snapshots = await _smartPathService.GetTakeoffSnapshotsForDocument(projectId, documentId, cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();

        if (snapshots != null)
        {
            // The loop walks the original array and removes from this copy, so the collection
            // being enumerated is never modified.
            var permittedSnapshots = new List<TakeoffSnapshot>(snapshots);
            var loggedInUserId = _accountService.Account.Id;
            var user = await _projectService.GetUser(projectId, loggedInUserId);

            cancellationToken.ThrowIfCancellationRequested();

            // Filter out snapshots that the current user does not have access to
            foreach (var snapshot in snapshots)
            {
                var permission = snapshot.Permissions?.FirstOrDefault(u => u.UserId == loggedInUserId);
                // A snapshot is dropped only when the user's project role can edit smart-path
                // snapshots and the snapshot has an explicit VIEW entry for them. Users without
                // that role keep every snapshot, and so does a snapshot with no entry for the
                // user.
                if (user.ProjectRole.CanEditSmartPathSnapshots() && permission?.Permission == Permission.VIEW)
                {
                    permittedSnapshots.Remove(snapshot);
                }
            }

            return [.. permittedSnapshots];
        }

        return [];
    }

    private async Task<SmartPathLayerViewModel[]> GetSmartPathLayersForDocument(Guid projectId, Guid documentId, CancellationToken cancellationToken = default)
    {
        // Both flags are read once per call and passed to every view model built below.
        var smartPath2Enabled = await _featureService.IsFeatureEnabled(FeatureFlags.SmartPath2);
        var smartPath3Enabled = await _featureService.IsFeatureEnabled(FeatureFlags.SmartPath3);

        var snapshots = await GetTakeoffSnapshotsForDocument(projectId, documentId, cancellationToken);

        cancellationToken.ThrowIfCancellationRequested();

        var layers = new List<SmartPathLayerViewModel>();
        // Order snapshots by creation date to ensure consistent layer ordering
        foreach (var snapshot in snapshots.Safe().OrderByDescending(s => s.CreatedOn))
        {
            // If building a view model throws, that snapshot is logged and skipped, so the others
            // still produce layers.
            try
            {
                layers.Add(new SmartPathLayerViewModel(
                    snapshot,
                    DocumentViewerViewModel.Document,
                    () => DocumentViewerViewModel.UsersInProject,
                    snapshot.IsVisible,
                    _deviceInfo,
                    FilterAnnotationForVisibility,
                    smartPath2Enabled,
                    smartPath3Enabled
                ));
            }
            catch (Exception exception)
            {
                exception.LogException($"AnnotationService.GetSmartPathLayersForDocument: failed for {snapshot?.Id}");
            }
        }

        return layers.ToArray();
    }

    #endregion Save TakeOff Layer

    /// <summary>
    /// Bypasses _currentSyncDown, so it can overlap a bulk sync down, and it never downloads
    /// related content.
    /// </summary>
    public async Task SyncDown(Guid documentId)
    {
        if (!_connectivityService.IsConnected)
        {
            return;
        }
        await SyncDownInternal(new List<Guid>() { documentId });
    }

    public async Task SyncDown(IEnumerable<Guid>? documentIds = null)
    {
        if (!_connectivityService.IsConnected)
        {
            return;
        }
        // When a run is still pending, the caller awaits that run, even if it asked for different
        // documentIds. Only after the previous run has finished does a new one start, with related
        // content enabled.
        if (_currentSyncDown == null || _currentSyncDown.IsCompleted || _currentSyncDown.IsFaulted || _currentSyncDown.IsCanceled)
        {
            _currentSyncDown = SyncDownInternal(documentIds, true);
        }
        await _currentSyncDown;
    }

    public async Task SyncUp()
    {
        if (!_connectivityService.IsConnected)
        {
            return;
        }
        // Same sharing rule as SyncDown: overlapping callers await one pending upload instead of
        // starting another.
        if (_currentSyncUp == null || _currentSyncUp.IsCompleted || _currentSyncUp.IsFaulted || _currentSyncUp.IsCanceled)
        {
            _currentSyncUp = SyncUpInternal();
        }
        await _currentSyncUp;
    }

    private async Task SyncDownInternal(IEnumerable<Guid>? documentIds, bool downloadAnnotationsRelatedContent = false)
    {
        var userDb = await _db.GetUserDatabase(_accountService.Account);

        // Local dirty changes are pushed before pulling, so the download does not work from server
        // data that lacks them.
        await SyncUp();

        if (documentIds == null)
        {
            // A null list means every document id the document service reports as downloaded.
            documentIds = await _documentService.GetAllDownloadedItemsDocumentIds();
        }
        await SyncDown(userDb, documentIds, downloadAnnotationsRelatedContent);
    }

    private async Task SyncUpInternal()
    {
        // With no account, the dirty rows are left untouched and go out on a later sync.
        if (_accountService.Account == null)
        {
            _logger.Warn("User disconnected, syncing up next time");
            return;
        }

        var userDb = await _db.GetUserDatabase(_accountService.Account);

        // The lock serializes uploads that reach this point, so two runs do not collect and send
        // the same dirty rows together.
        using (await _syncUpLock.LockAsync())
        {
            await SyncUp(userDb);
        }
    }

    private async Task SyncUp(IDatabaseConnection userDb)
    {
        var layerRepo = await userDb.GetRepository<Layer>();
        var annotationRepo = await userDb.GetRepository<Annotation>();
        var annotationGroupRepo = await userDb.GetRepository<AnnotationGroup>();

        var layersToUpdate = await layerRepo.List(x => x.IsDirty);
        var annotationsToUpdate = await annotationRepo.List(x => x.IsDirty);
        var annotationGroupsToUpdate = await annotationGroupRepo.List(x => x.IsDirty);
        // Nothing dirty means no request is sent.
        if (layersToUpdate.Count == 0 && annotationsToUpdate.Count == 0 && annotationGroupsToUpdate.Count == 0)
        {
            return;
        }
        _logger.Trace($"SyncUp: Sending {layersToUpdate.Count} layers / {annotationsToUpdate.Count} annotations to server");
        var requestData = new LayersUpdateObject();
        foreach (var layerToUpdate in layersToUpdate)
        {
            // IsDirty is cleared only on the in-memory objects here. They are persisted only after
            // a successful response, so after a failure the stored rows stay dirty and are sent
            // again next time.
            layerToUpdate.IsDirty = false;
            requestData.Layers.Add(layerToUpdate);
        }

        foreach (var annotationToUpdate in annotationsToUpdate)
        {
            _logger.Info($"SyncUp: Sending {annotationToUpdate.Id}; {annotationToUpdate.Data}");
            annotationToUpdate.IsDirty = false;
            requestData.Annotations.Add(annotationToUpdate);
        }

        foreach (var annotationGroup in annotationGroupsToUpdate)
        {
            annotationGroup.IsDirty = false;
            requestData.AnnotationGroups.Add(annotationGroup);
        }

        var response = await _documentServiceClient.UpdateLayers(requestData);
        if (!response.IsSuccessful)
        {
            _logger.Error($"SyncUp: Sync failed with server {response.ErrorMessage}");
            return;
        }

        // Saves the rows with IsDirty now false, which marks them as synced.
        await layerRepo.InsertOrUpdateAll(layersToUpdate);
        await annotationRepo.InsertOrUpdateAll(annotationsToUpdate);
        await annotationGroupRepo.InsertOrUpdateAll(annotationGroupsToUpdate);

        _logger.Trace($"SyncUp: Finished");
    }
}
