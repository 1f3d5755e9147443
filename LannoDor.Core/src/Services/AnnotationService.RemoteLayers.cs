/*
 * Pushes edits to a layer's connected copies (permission, name and shared users) and moves an
 * annotation from one in-memory layer to another. The three remote methods look up the local layer
 * in AllLayers, fetch its connected layers through GetConnectedLayers using the layer's connection
 * ids, edit them, and save the edited layers in one AddOrUpdate call. Those three share
 * _connectedLayersLock and _updatingConnectedLayersSubject: the lock is taken first, then the code
 * waits for the subject to report false, sets it true for the work, and in finally resets it to
 * false before releasing the lock. ChangeLayerOfAnnotation touches only AllLayers and the
 * annotation manager.
 */
using LannoDor.Client.Entities.Annotations;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.ViewModels.Annotations;
using System.Reactive.Linq;
using Layer = LannoDor.Client.Entities.Layer;

namespace LannoDor.Core.Services {

    public partial class AnnotationService : IAnnotationService {

        public async Task UpdateLayerPermission(Guid layerId, LayerPermission permission) {
            var layer = AllLayers.FirstOrDefault(x => x.Id == layerId);

            await _connectedLayersLock.WaitAsync();
            // Take(1) ends the wait at the first false value, so a pass that set the flag true
            // elsewhere must finish before this one starts.
            await _updatingConnectedLayersSubject.IsValueFalse().Take(1);
            _updatingConnectedLayersSubject.OnNext(true);
            try {
                var layersToUpdate = new List<Layer>();

                foreach (var connectedLayer in await GetConnectedLayers(layer.Layer.ConnectedWithLayerId, layer.Layer.ConnectedWithFolderLayerId)) {
                    // Layers that already have the requested permission are not resaved; if none
                    // differ, AddOrUpdate receives an empty array.
                    if (connectedLayer.Permission == permission) {
                        // nothing to save
                        continue;
                    }

                    connectedLayer.Permission = permission;

                    // Any permission other than Shared clears the user list, so switching a layer
                    // from Shared to another permission drops UserIds from every connected copy
                    // that changes.
                    if (permission != LayerPermission.Shared) {
                        connectedLayer.UserIds = null;
                    }

                    layersToUpdate.Add(connectedLayer);
                }

                // The permission and user updates pass false, true here, while the rename passes
                // true, false.
                await AddOrUpdate(layersToUpdate.ToArray(), false, true);
            }
            finally {
                // Running in finally resets the flag and frees the lock even when fetching or
                // saving throws, so later callers waiting on either are not left blocked.
                _updatingConnectedLayersSubject.OnNext(false);
                _connectedLayersLock.Release();
            }
        }

        public async Task UpdateLayerWithNameRemote(Guid layerId, string newName) {
            var layer = AllLayers.FirstOrDefault(x => x.Id == layerId);

            await _connectedLayersLock.WaitAsync();
            await _updatingConnectedLayersSubject.IsValueFalse().Take(1);
            _updatingConnectedLayersSubject.OnNext(true);
            try {
                var layersInDb = new List<Layer>();

                foreach (var layerInDb in await GetConnectedLayers(layer.Layer.ConnectedWithLayerId, layer.Layer.ConnectedWithFolderLayerId)) {
                    // The same skip rule as for permissions: layers that already carry the new
                    // name are left out of the save.
                    if (layerInDb.Name == newName) {
                        // nothing to save 
                        continue;
                    }

                    layerInDb.Name = newName;
                    layersInDb.Add(layerInDb);
                }

                await AddOrUpdate(layersInDb.ToArray(), true, false);
            }
            finally {
                _updatingConnectedLayersSubject.OnNext(false);
                _connectedLayersLock.Release();
            }
        }

        public async Task AddUsersToLayer(Guid layerId, Guid[] userIds, SharedLayerPermission permission) {
            var layer = AllLayers.FirstOrDefault(x => x.Id == layerId);

            await _connectedLayersLock.WaitAsync();
            await _updatingConnectedLayersSubject.IsValueFalse().Take(1);
            _updatingConnectedLayersSubject.OnNext(true);
            try {
                var layersToUpdate = new List<Layer>();

                foreach (var connectedLayer in await GetConnectedLayers(layer.Layer.ConnectedWithLayerId, layer.Layer.ConnectedWithFolderLayerId)) {
                    // Unlike the permission update there is no skip: every connected layer is set
                    // to Shared and saved, with the user ids and shared permission handed to
                    // InnerAddUserToLayer.
                    connectedLayer.Permission = LayerPermission.Shared;
                    InnerAddUserToLayer(connectedLayer, userIds, permission);
                    layersToUpdate.Add(connectedLayer);
                }

                await AddOrUpdate(layersToUpdate.ToArray(), false, true);
            }
            finally {
                _updatingConnectedLayersSubject.OnNext(false);
                _connectedLayersLock.Release();
            }
        }

        /// <summary>
        /// Changes the layer of an annotation and updates the AllLayers collection accordingly.
        /// </summary>
        /// <param name="oldLayerId">The ID of the old layer.</param>
        /// <param name="nextLayerId">The ID of the new layer.</param>
        /// <param name="annotationId">The ID of the annotation to be moved.</param>
        public async Task ChangeLayerOfAnnotation(Guid oldLayerId, Guid nextLayerId, Guid annotationId) {
            // The source layer is found by which layer holds the annotation, not by oldLayerId;
            // that id appears only in the error message.
            var oldLayer = AllLayers.FirstOrDefault(
                x => x.Annotations.Any(a => a.Id == annotationId));
            var nextLayer = AllLayers.FirstOrDefault(x => x.Id == nextLayerId);

            if (oldLayer == null) {
                throw new ArgumentException($"Old layer with {nameof(oldLayerId)} = '{oldLayerId}' was not found in {nameof(AllLayers)}.");
            }

            if (nextLayer == null) {
                throw new ArgumentException($"Old layer with {nameof(nextLayerId)} = '{nextLayerId}' was not found in {nameof(AllLayers)}.");
            }

            // First cannot miss here, because oldLayer was selected for containing this annotation
            // id.
            var annotation = oldLayer.Annotations.First(x => x.Id == annotationId);

            // The annotation's drawing is dropped and the annotation removed before copying, so
            // the old layer no longer holds it.
            _annotationManager.Remove(new[] { annotation }, oldLayer.Id);
            oldLayer.Annotations.Remove(annotation);

            var newAnnotation = new AnnotationViewModel(annotation, _document, _accountService.Account.Id);

            // The copy gets a fresh Guid, so the annotation in the new layer does not reuse the
            // removed annotation's id.
            newAnnotation.Id = Guid.NewGuid();

            nextLayer.Annotations.Add(newAnnotation);

            // Nothing in the method is awaited; awaiting a completed task keeps the async Task
            // signature.
            await Task.CompletedTask;
        }
    }
}
