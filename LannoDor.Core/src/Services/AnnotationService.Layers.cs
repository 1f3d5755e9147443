/*
 * Handles annotation layers and the annotation clipboard for the service: default and named
 * layers, renaming, permissions, sharing with users, deletion, and linking a layer across pages
 * and sibling PDF documents into a folder group. Most changes are made first on the LayerViewModel
 * found in AllLayers. The layer is then converted with ToLayer and saved through AddOrUpdate or
 * Remove, usually fire-and-forget on a background task, so callers do not wait for storage. The
 * layers of one logical layer across pages share a ConnectedWithLayerId, and folder-linked layers
 * also share a ConnectedWithFolderLayerId.
 */
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.Annotations;
using LannoDor.Core.Extensions;
using LannoDor.Core.Helpers;
using LannoDor.Core.Interfaces;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.ViewModels;
using LannoDor.Core.ViewModels.Annotations;
using LannoDor.Core.ViewModels.Viewer;
using LannoDor.Database;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace LannoDor.Core.Services
{
    public partial class AnnotationService : IAnnotationService
    {
        /// <summary>
        /// Returns the first calibration measure among the user's own annotations, or null when
        /// there is none.
        /// </summary>
        public AnnotationViewModel? CalibrationMeasure => MyAnnotations.FirstOrDefault(x => x.AnnotationType == AnnotationType.CalibrationMeasure);

        public bool Multiselect => Mode == EditionMode.MultipleSelection;
        /// <summary>
        /// Moving is blocked in each of the four modes where annotations or measure groups are
        /// being reassigned to another layer or group.
        /// </summary>
        public bool DisableMove => Mode == EditionMode.ChangingAnnotationLayer || Mode == EditionMode.ChangingMeasureGroup || Mode == EditionMode.ChangingAnnotationLayerForMeasureGroup || Mode == EditionMode.ChangingAnnotationPublicLayer;

        // Atribute used to copy annotations throughout the app
        public List<AnnotationViewModel>? CopiedAnnotations { get; private set; }
        public void ClearClipboard() => CopiedAnnotations = null;
        public void SetCutAnnotation(AnnotationViewModel annotationToCopy) => SetCutAnnotation(new[] { annotationToCopy });
        /// <summary>
        /// Issues are never cut. Without permission to edit others' annotations, only owned ones
        /// are kept. If nothing remains, the clipboard and the document are left untouched.
        /// </summary>
        public void SetCutAnnotation(IEnumerable<AnnotationViewModel> annotationsToCut)
        {
            var annotations = annotationsToCut.Where(a => !a.IsIssue);

            if (!CanEditOtherAnnotations)
            {
                annotations = annotations.Where(a => a.IsOwner);
            }

            // The selection is materialized once, so the emptiness check, the copy and the delete
            // all work on the same items.
            var annotationToCopy = annotations.ToArray();

            if (annotationToCopy.None())
            {
                return;
            }

            // Copying must happen before deleting, so the clipboard already holds the annotations
            // when they leave the document.
            SetCopiedAnnotation(annotationToCopy);

            DeleteAnnotations(annotationToCopy);
        }

        public async Task<Annotation[]> GetAnnotations(IEnumerable<Guid> annotationIds)
        {
            var userDb = await GetUserDb();
            var annotationRepo = await userDb.GetRepository<Annotation>();
            // The ids are passed together with a factory that builds the Contains filter from
            // them, and the result is returned as an array.
            return (await annotationRepo.List(annotationIds, ids => a => ids.Contains(a.Id))).ToArray();
        }

        /// <summary>
        /// Builds a name-based GUID, so the same account, document and page always give the same
        /// default-layer id. For example, page 1 uses "account_document" and page 3 uses
        /// "account_document_3". The private and public namespaces keep the two defaults of one
        /// page apart.
        /// </summary>
        private Guid GenerateRepeatableGuidForDefaultLayer(Guid accountId, Guid documentId, int pageNumber, bool isPrivateDefault)
        {
            var uniqueName = $"{accountId}_{documentId}";

            // Layers on page 2+ include the page number for uniqueness
            if (pageNumber > 1)
            {
                uniqueName += $"_{pageNumber}";
            }

            return GuidUtility.Create(isPrivateDefault ? _cryptoPrivateNamespace : _cryptoPublicNamespace, uniqueName);
        }

        /// <summary>
        /// An unknown layer id is ignored. Leaving SharedWith clears the stored user ids, so a
        /// later share starts from an empty list.
        /// </summary>
        public void ChangePermission(Guid layerId, LayerPermission permission)
        {
            var layer = AllLayers.FirstOrDefault(l => l.Id == layerId);
            if (layer == null)
            {
                return;
            }

            if (layer.Permission != permission)
            {
                layer.Permission = permission;
                if (permission != LayerPermission.SharedWith)
                {
                    layer.Layer.UserIds = null;
                }
            }

            // The layer is saved even when the permission did not change. A failure surfaces only
            // through FireAndForget, never to the caller.
            Task.Run(() => AddOrUpdate(layer.Layer.ToLayer())).FireAndForget();
        }

        public void RenameLayer(Guid layerId, string newName)
        {
            var layer = AllLayers.FirstOrDefault(l => l.Id == layerId);
            if (layer == null)
            {
                return;
            }

            // The name is assigned only when it differs, but the layer is still saved afterwards
            // in both cases.
            if (layer.Name != newName)
            {
                layer.Name = newName;
            }

            Task.Run(() => AddOrUpdate(layer.Layer.ToLayer())).FireAndForget();
        }

        /// <summary>
        /// Only a SharedWith source passes its users on. Each user goes through AddUserToLayer,
        /// which looks the layer up in AllLayers by id, so any destination layer without a view
        /// model there is silently skipped.
        /// </summary>
        private void CopySharedPermissionsToLayers(LayerViewModel source, List<Layer> destination)
        {
            if (source.Permission != LayerPermission.SharedWith)
            {
                return;
            }

            var users = source.Layer.Users;
            foreach (var layer in destination)
            {
                AddUserPermissionsToLayer(layer, users);
            }
        }

        private void AddUserPermissionsToLayer(Layer layer, List<SharedLayerUserPermission> permissions)
        {
            foreach (var userPermission in permissions)
            {
                AddUserToLayer(layer.Id, userPermission.UserId, userPermission.Permission);
            }
        }

        /// <summary>
        /// An unknown layer or an empty id array does nothing. Otherwise the layer is forced to
        /// SharedWith before the users are merged and the layer is saved.
        /// </summary>
        public void AddUserToLayer(Guid layerId, Guid[] userIds, SharedLayerPermission permission)
        {
            var layer = AllLayers.FirstOrDefault(l => l.Id == layerId);
            if (layer == null || userIds.None())
            {
                return;
            }

            layer.Permission = LayerPermission.SharedWith;

            InnerAddUserToLayer(layer.Layer, userIds, permission);

            Task.Run(() => AddOrUpdate(layer.Layer.ToLayer())).FireAndForget();
        }

        /// <summary>
        /// Works as an upsert: unknown users are added with the given permission, and known users
        /// have their permission overwritten. A duplicate id is added once and then found on its
        /// second pass.
        /// </summary>
        private void InnerAddUserToLayer(Layer layer, IEnumerable<Guid> userIds, SharedLayerPermission permission)
        {
            var users = layer.Users;
            foreach (var userId in userIds)
            {
                var user = users.FirstOrDefault(u => u.UserId == userId);
                if (user == null)
                {
                    users.Add(new SharedLayerUserPermission(userId, permission));
                    continue;
                }

                if (user.Permission == permission)
                {
                    continue;
                }

                user.Permission = permission;
            }
        }

        public void AddUserToLayer(Guid layerId, Guid userId, SharedLayerPermission permission) => AddUserToLayer(layerId, new[] { userId }, permission);

        public void RemoveUserFromLayer(Guid layerId, Guid[] userIds)
        {
            var layer = AllLayers.FirstOrDefault(l => l.Id == layerId);
            if (layer == null || userIds.None())
            {
                return;
            }

            // The layer stays SharedWith even if removing these users leaves its list empty.
            layer.Permission = LayerPermission.SharedWith;

            InnerRemoveUser(layer.Layer, userIds);

            Task.Run(() => AddOrUpdate(layer.Layer.ToLayer())).FireAndForget();
        }

        /// <summary>
        /// Ids that are not in the layer's user list are skipped without error.
        /// </summary>
        private void InnerRemoveUser(Layer layer, IEnumerable<Guid> userIds)
        {
            var users = layer.Users;
            foreach (var userId in userIds)
            {
                var user = users.FirstOrDefault(u => u.UserId == userId);
                if (user == null)
                {
                    continue;
                }

                users.Remove(user);
            }
        }

        public void RemoveUserFromLayer(Guid layerId, Guid userId) => RemoveUserFromLayer(layerId, new[] { userId });
        /// <summary>
        /// Unknown ids are ignored. The focused annotation is unselected before the manager drops
        /// the layer, then the view model is removed, and only after that is the removal saved in
        /// the background.
        /// </summary>
        public void DeleteLayer(Guid layerId)
        {
            var layer = AllLayers.FirstOrDefault(l => l.Id == layerId);

            if (layer == null)
            {
                return;
            }

            UnselectFocusedAnnotation();

            _annotationManager.DeleteLayer(layerId);

            AllLayers.Remove(layer);

            Task.Run(() => Remove(new[] { layer.Layer.ToLayer() })).FireAndForget();
        }

        /// <summary>
        /// If several private defaults exist, the one with the most annotations wins. If there are
        /// none, a new one is created, added to AllLayers and saved.
        /// </summary>
        public LayerViewModel GetPrivateDefault() => MyLayers.Where(l => l.IsPrivateDefault).OrderByDescending(l => l.Annotations.Count).FirstOrDefault()
                        ?? CreateDefaultLayer(isPrivateDefault: true);

        public LayerViewModel GetPublicDefault() => MyLayers.Where(l => l.IsPublicDefault).OrderByDescending(l => l.Annotations.Count).FirstOrDefault()
                        ?? CreateDefaultLayer(isPrivateDefault: false);
        /// <summary>
        /// skipUpdateAllLayers lets a caller get a view model for the current page's default layer
        /// without registering it in AllLayers.
        /// </summary>
        private LayerViewModel CreateDefaultLayer(bool isPrivateDefault, Guid? connectedLayerId = null, bool skipUpdateAllLayers = false)
        {
            var layer = CreateDefaultLayer(isPrivateDefault, _page, connectedLayerId);
            var layerFull = new LayerFull(layer, null);
            var viewModel = new LayerViewModel(layerFull, DocumentViewerViewModel.Document, () => DocumentViewerViewModel.UsersInProject, isVisible: true);
            if (!skipUpdateAllLayers)
            {
                AllLayers.Add(viewModel);
            }
            return viewModel;
        }

        private Layer CreateDefaultLayer(bool isPrivateDefault, int page, Guid? connectedLayerId = null) => CreateDefaultLayer(isPrivateDefault, _document!, page, connectedLayerId);

        /// <summary>
        /// With no connectedLayerId, the layer connects to its own id, so a standalone default
        /// forms a group of one. The save is started before the layer is returned and is not
        /// awaited.
        /// </summary>
        private Layer CreateDefaultLayer(bool isPrivateDefault, Document document, int page, Guid? connectedLayerId = null)
        {
            var id = GenerateRepeatableGuidForDefaultLayer(_accountService.Account.Id, document.Id, page, isPrivateDefault);

            var finalConnectedLayerId = connectedLayerId ?? id;

            var layer = new Layer
            {
                Id = id,
                ConnectedWithLayerId = finalConnectedLayerId,
                ProjectId = document.ProjectId,
                DocumentId = document.Id,
                Page = page,
                OwnerId = _accountService.Account.Id,
                Permission = isPrivateDefault ? LayerPermission.Private : LayerPermission.Public,
                IsPrivateDefault = isPrivateDefault,
                IsPublicDefault = !isPrivateDefault
            };

            AddOrUpdate(layer).FireAndForget();

            return layer;
        }

        public async Task CreateLayer(string name, bool connectWithFolder = false)
        {
            // New layers are Public only when the project role allows choosing, and either the
            // account prefers public layers or the public-layer mode is active. Otherwise they are
            // Private.
            var permission = _projectRole.CanMakePublicOrPrivate() && (_accountService.Account.NewLayersArePublic || Mode == EditionMode.ChangingAnnotationPublicLayer) ? LayerPermission.Public : LayerPermission.Private;
            Guid? folderLayerId = connectWithFolder ? Guid.NewGuid() : null;

            // ToList runs the lazy GenerateLayers once. That run is what adds the current page's
            // view model to AllLayers, which the selection lookup below depends on.
            var layers = GenerateLayers(name, permission, _document!, folderLayerId).ToList();
            if (connectWithFolder)
            {
                var otherDocLayers = await GenerateLayersOnOtherDocuments(name, permission, _document!.ProjectId, _document.Id, folderLayerId!.Value);
                layers.AddRange(otherDocLayers);
            }

            AddOrUpdate(layers).FireAndForget();
            // Only the current document's current-page layer got a view model, so that layer is
            // the one selected.
            SetSelectedLayer(AllLayers.FirstOrDefault(l => layers.Any(x => x.Id == l.Id)));
        }

        // Used to connect a simple layer with a folder Layer
        // Simple layers are original layers without any grouping
        public async Task ConnectLayerWithFolder(LayerViewModel layerViewModel)
        {
            // A layer already linked to a folder is left as it is, so repeated calls cannot create
            // a second folder group.
            if (layerViewModel.ConnectedWithFolderLayerId.HasValue)
            {
                return;
            }

            var folderLayerId = Guid.NewGuid();

            // Updatating original viewmodel
            layerViewModel.Layer.ConnectedWithFolderLayerId = folderLayerId;
            var layers = new List<Layer> { layerViewModel.Layer.ToLayer() };

            // Searching for connected layers on other pages
            var otherPagesLayers = await UpdateLayersOnOtherPages(layerViewModel.ConnectedWithLayerId, folderLayerId);
            layers.AddRange(otherPagesLayers);

            // Searching for layers on other documents on same folder
            var otherDocLayers = await GenerateLayersOnOtherDocuments(layerViewModel.Name, layerViewModel.Permission, layerViewModel.ProjectId, layerViewModel.DocumentId, folderLayerId, layerViewModel.Layer.UserIds);
            layers.AddRange(otherDocLayers);

            // Unlike the other saves, this one is awaited, so every row is stored before the
            // folder layer record is created.
            await AddOrUpdate(layers);

            // Creating folder layer in db and updating view model
            await _folderLayerService.AddNewFolderLayer(layerViewModel);

            // Sharing is copied last, onto every collected layer, but it only reaches layers that
            // have a view model in AllLayers.
            CopySharedPermissionsToLayers(layerViewModel, layers);
        }

        /// <summary>
        /// Loads every stored layer of the same logical layer and sets the folder id on it in
        /// memory only. The caller is responsible for saving them.
        /// </summary>
        private async Task<IEnumerable<Layer>> UpdateLayersOnOtherPages(Guid connectedWithLayerId, Guid folderLayerId)
        {
            var userDb = await GetUserDb();
            var layerRepo = await userDb.GetRepository<Layer>();
            var layersInDb = await layerRepo.List(l => l.ConnectedWithLayerId == connectedWithLayerId);

            layersInDb.ForEach(l => l.ConnectedWithFolderLayerId = folderLayerId);

            return layersInDb;
        }

        private async Task<IEnumerable<Layer>> GenerateLayersOnOtherDocuments(string name, LayerPermission permission, Guid projectId, Guid documentId, Guid folderLayerId, string? layerUserIds = null)
        {
            // The folder comes from the document item currently being viewed, not from the
            // documentId parameter.
            var folderId = DocumentViewerViewModel.DocumentItemViewModel.Document.ParentFolderId;
            var userDb = await GetUserDb();
            var documentRepo = await userDb.GetRepository<Document>();

            // Picks the other current-revision PDFs in the same folder and project. The extension
            // check ignores case.
            var documents = await documentRepo.List(d => d.ParentFolderId == folderId && d.ProjectId == projectId && d.Id != documentId && d.IsCurrentRevision && d.FileExtension.ToLower() == ".pdf");

            return documents.SelectMany(doc => GenerateLayers(name, permission, doc, folderLayerId, layerUserIds));
        }

        /// <summary>
        /// Yields one layer per page from 1 to PageCount, and only the current page reuses
        /// originalLayerId as its own id. For example, with PageCount 3 and _page 2, page 2 gets id
        /// X, while pages 1 and 3 get new ids with ConnectedWithLayerId X. A document shorter than
        /// _page has no layer carrying X.
        /// </summary>
        private IEnumerable<Layer> GenerateLayers(string name, LayerPermission permission, Document document, Guid? folderLayerId, string? layerUserIds = null)
        {
            var originalLayerId = Guid.NewGuid();
            for (int page = 1; page <= document.PageCount; page++)
            {
                // Original layer needs the same id as connecteWithLayerId since its used to connect both layers
                var isOriginal = page == this._page;

                var layer = new Layer
                {
                    Id = isOriginal ? originalLayerId : Guid.NewGuid(),
                    ConnectedWithLayerId = originalLayerId,
                    ConnectedWithFolderLayerId = folderLayerId,
                    ProjectId = document.ProjectId,
                    DocumentId = document.Id,
                    Page = page,
                    OwnerId = _accountService.Account.Id,
                    Permission = permission,
                    Name = name,
                    UserIds = layerUserIds
                };

                // A view model is made only for the current document's current page. Its
                // visibility follows the hide-all filter.
                if (isOriginal && document.Id == _document!.Id)
                {
                    var viewModel = new LayerViewModel(new LayerFull(layer, null), DocumentViewerViewModel.Document, () => DocumentViewerViewModel.UsersInProject, isVisible: !AnnotationFilterHideAll);
                    AllLayers.Add(viewModel);
                }
                yield return layer;
            }
        }

        public void SetCopiedAnnotation(AnnotationViewModel annotationToCopy) => SetCopiedAnnotation(new[] { annotationToCopy });
        /// <summary>
        /// Null does nothing. While the simple-layers view is open, copying is handed to it
        /// entirely and this clipboard is left unchanged.
        /// </summary>
        public void SetCopiedAnnotation(IEnumerable<AnnotationViewModel>? annotationsToCopy)
        {
            if (annotationsToCopy == null)
            {
                return;
            }

            if (CurrentSimpleLayersViewModel != null)
            {
                CurrentSimpleLayersViewModel.CopyAnnotation();
                return;
            }

            UnselectAnnotations(annotationsToCopy);

            // Annotations flagged CannotBeCopied are dropped after unselecting, so the clipboard
            // may hold fewer items than were passed in.
            CopiedAnnotations = annotationsToCopy.Where(a => !a.CannotBeCopied).ToList();

            // Copying ends multi-selection by returning to the normal Edition mode.
            if (Multiselect)
            {
                DisableMultiSelect(EditionMode.Edition);
            }
        }
    }
}
