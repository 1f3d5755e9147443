/*
 * Keeps annotations and layers in the user's local database and pushes changes to the server.
 * Annotation edits go through AddOrUpdate or Remove, then SaveAndSync: the local write runs under
 * _syncUpLock, is tracked in _localWrites, and is followed by SyncUp unless the caller skips it.
 * Each save then updates every touched document's HasMyAnnotations flag and publishes a message
 * when it changes. View-model commands (close, reopen, make public or private, move to a measure
 * group) change state in memory, redraw, notify observers, then save in the background without
 * awaiting. Removing something only sets IsActive to false and IsDirty to true, so the removal
 * itself is synced like any other edit.
 */
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using MvvmCross.Plugin.Messenger;
using Newtonsoft.Json;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.Annotations;
using LannoDor.Client.Exceptions;
using LannoDor.Client.Interfaces;
using LannoDor.Core.Extensions;
using LannoDor.Core.Helpers;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Messages;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.Services.Entities;
using LannoDor.Core.ViewModels.Annotations;
using LannoDor.Core.ViewModels.Viewer;
using LannoDor.Database;
using LannoDor.Logging;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Linq.Expressions;
using System.Reactive.Subjects;
using System.Threading.Tasks;

namespace LannoDor.Core.Services
{
    public partial class AnnotationService : IAnnotationService
    {
        #region Private Methods
        /// <summary>
        /// Marks every layer dirty so the next sync picks it up, then saves it locally. With the
        /// defaults nothing is synced; forceSyncUp with waitForSync false starts SyncUp without
        /// waiting for it.
        /// </summary>
        private async Task AddOrUpdate(IList<Layer> layers, bool forceSyncUp = false, bool waitForSync = true)
        {
            if (!layers.Any())
            {
                return;
            }

            foreach (var layer in layers)
            {
                layer.IsDirty = true;
            }

            await Save(layers);

            if (forceSyncUp)
            {
                if (waitForSync)
                {
                    await SyncUp();
                }
                else
                {
                    SyncUp().FireAndForget();
                }
            }
        }

        /// <summary>
        /// Order matters: annotation groups go first, then the layers are deactivated and saved,
        /// and finally every stored annotation on those layers is removed through
        /// Remove(Annotation[]), which also runs SyncUp. When no annotation matches, that last call
        /// returns at once.
        /// </summary>
        private async Task Remove(Layer[] layers)
        {
            if (!layers.Any())
            {
                return;
            }

            await RemoveAnnotationGroups(layers);

            foreach (var layer in layers)
            {
                layer.IsDirty = true;
                layer.IsActive = false;
            }

            await Save(layers);

            var userDb = await GetUserDb();
            var annotationRepo = await userDb.GetRepository<Annotation>();

            var layerIds = layers.Select(l => l.Id);
            // The query filters on the ids of the layers passed in, so annotations on other layers
            // are never touched.
            var annotationsToDelete = await annotationRepo.AsQueryable().Where(a => layerIds.Contains(a.LayerId)).ToListAsync();

            await Remove(annotationsToDelete.ToArray());
        }

        /// <summary>
        /// Single-layer insert-or-update. Unlike AddOrUpdate, it does not set IsDirty.
        /// </summary>
        private async Task Save(Layer layer)
        {
            var userDb = await GetUserDb();
            var layerRepo = await userDb.GetRepository<Layer>();

            await layerRepo.InsertOrUpdate(layer);
        }

        /// <summary>
        /// Batch form. It writes the list as given and leaves IsDirty untouched, so callers that
        /// need a sync must set it first.
        /// </summary>
        private async Task Save(IList<Layer> layers)
        {
            var userDb = await GetUserDb();
            var layerRepo = await userDb.GetRepository<Layer>();

            await layerRepo.InsertOrUpdateAll(layers);
        }

        public IObservable<Annotation[]> ObserveAnnotationsSaved() => _annotationsSavedSubject;

        public IObservable<AnnotationEdit> ObserveHyperlinkEdited() => _hyperlinkEditedSubject;
        /// <summary>
        /// Sends the before and after states as one AnnotationEdit, so subscribers can compare
        /// them.
        /// </summary>
        public void NotifyHyperlinkEdited(Annotation before, Annotation after) => _hyperlinkEditedSubject.OnNext(new AnnotationEdit(before, after));

        public IObservable<AnnotationPropertyChange> ObserveAnnotationPropertiesChanged() => _annotationPropertiesChangedSubject;

        /// <summary>
        /// Changes are not sent while CurrentSimpleLayersViewModel is set. Close, Reopen and other
        /// callers then send nothing, but they still save.
        /// </summary>
        public void NotifyAnnotationPropertiesChanged(AnnotationPropertyChange change)
        {
            if (CurrentSimpleLayersViewModel is not null)
                return;

            _annotationPropertiesChangedSubject.OnNext(change);
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Passes the single annotation on as an array. skipSyncUp stays false, so SyncUp always
        /// follows the local save.
        /// </summary>
        public async Task AddOrUpdate(Annotation annotation, bool skipValidation = false)
        {
            await AddOrUpdate(new[] { annotation }, skipValidation);
        }

        /// <summary>
        /// Observers get the annotations before the save starts, so they see them even if the local
        /// write later fails. Both empty checks are needed: validation can remove every entry.
        /// </summary>
        public async Task AddOrUpdate(Annotation[] annotations, bool skipValidation = false, bool skipSyncUp = false)
        {
            if (annotations.None())
            {
                return;
            }

            if (!skipValidation)
            {
                annotations = RemoveInvalidAnnotations(annotations);
            }

            if (!annotations.Any())
            {
                return;
            }

            foreach (var annotation in annotations)
            {
                annotation.IsDirty = true;
            }

            _annotationsSavedSubject.OnNext(annotations);
            await SaveAndSync(annotations, skipSyncUp);
        }

        /// <summary>
        /// Each annotation whose view model is not valid is left out of the result. Its view model
        /// is removed from the view only when one was found. Except also removes duplicates, so an
        /// annotation passed twice comes back once.
        /// </summary>
        public Annotation[] RemoveInvalidAnnotations(Annotation[] annotations)
        {
            var invalidList = new List<Annotation>();
            foreach (var annotation in annotations)
            {
                var existingVm = FindAnnotation(annotation.Id);
                if (!existingVm.IsValid())
                {
                    invalidList.Add(annotation);
                    if (existingVm is not null)
                    {
                        _logger.Info("Invalid annotation {0} has been detected and will be removed ( {1} ).", existingVm.Id, existingVm);
                        RemoveAnnotation(existingVm, false);
                    }
                }
            }

            return annotations.Except(invalidList.ToList()).ToArray();
        }

        public void Reopen(AnnotationViewModel annotation, bool unselectAfter = true)
        {
            Reopen(new[] { annotation }, unselectAfter);
        }

        public void Reopen(IEnumerable<AnnotationViewModel> annotations, bool unselectAfter = true)
        {
            // Old states are taken before IsClosed is flipped, so the change notification can
            // carry both the old and the new state.
            var annotsToReopen = annotations.Where(a => !a.CannotBeReopened).ToArray();
            var oldValues = annotsToReopen.Select(a => a.ToAnnotation()).ToArray();

            foreach (var viewModel in annotsToReopen)
            {
                viewModel.IsClosed = false;
            }

            var newValues = annotsToReopen.Select(a => a.ToAnnotation()).ToArray();
            // Every id is drawn in the context of the first annotation. An empty selection passes
            // a null context.
            _annotationManager.Draw(annotsToReopen.Select(a => a.Id), annotsToReopen.FirstOrDefault()?.AnnotationManagerContextId);

            NotifyAnnotationPropertiesChanged(new AnnotationPropertyChange(AnnotationProperty.Closed, oldValues, newValues));

            // The save is not awaited, so this returns before the database write. Unselecting uses
            // the full input, including annotations that were skipped because they cannot be
            // reopened.
            AddOrUpdate(newValues).FireAndForget();

            if (unselectAfter)
                UnselectAnnotations(annotations.ToArray());

            if (Multiselect)
                DisableMultiSelect(EditionMode.Edition);
        }

        public void Close(AnnotationViewModel annotation, bool unselectAfter = true)
        {
            Close(new[] { annotation }, unselectAfter);
        }

        /// <summary>
        /// Mirror of Reopen: annotations with CannotBeClosed set are skipped, the rest get IsClosed
        /// true, are redrawn, reported and saved in the background.
        /// </summary>
        public void Close(IEnumerable<AnnotationViewModel> annotations, bool unselectAfter = true)
        {
            var annotsToClose = annotations.Where(a => !a.CannotBeClosed).ToArray();
            var oldValues = annotsToClose.Select(a => a.ToAnnotation()).ToArray();

            foreach (var viewModel in annotsToClose)
            {
                viewModel.IsClosed = true;
            }

            var newValues = annotsToClose.Select(a => a.ToAnnotation()).ToArray();

            _annotationManager.Draw(annotsToClose.Select(a => a.Id), annotsToClose.FirstOrDefault()?.AnnotationManagerContextId);

            NotifyAnnotationPropertiesChanged(new AnnotationPropertyChange(AnnotationProperty.Closed, oldValues, newValues));

            AddOrUpdate(newValues).FireAndForget();

            if (unselectAfter)
                UnselectAnnotations(annotations.ToArray());

            if (Multiselect)
                DisableMultiSelect(EditionMode.Edition);
        }

        public void MakePrivate(AnnotationViewModel annotation, bool unselectAfter = true)
        {
            MakePrivate(new[] { annotation }, unselectAfter);
        }

        /// <summary>
        /// Moves the annotations to the private default layer and saves the layer changes without
        /// awaiting.
        /// </summary>
        public void MakePrivate(IEnumerable<AnnotationViewModel> annotations, bool unselectAfter = true)
        {
            ChangeAnnotationsToLayer(GetPrivateDefault().Id, annotations.ToArray());

            SaveAnnotationLayerChanges().FireAndForget();

            if (unselectAfter)
                UnselectAnnotations(annotations.ToArray());

            if (Multiselect)
                DisableMultiSelect(EditionMode.Edition);
        }

        public void MakePublic(AnnotationViewModel annotation, bool unselectAfter = true, object? originalView = null)
        {
            MakePublic(new[] { annotation }, unselectAfter, originalView);
        }

        public void MakePublic(IEnumerable<AnnotationViewModel> annotations, bool unselectAfter = true, object? originalView = null)
        {
            // When the project disables the public default layer, the method only opens the
            // change-layer mode for the user to pick a layer. Nothing is moved, unselected or
            // taken out of multiselect.
            if (_projectDisablePublicDefaultLayer)
            {
                GoToSetPublicLayerMode(originalView);
                return;
            }

            ChangeAnnotationsToLayer(GetPublicDefault().Id, annotations.ToArray());

            SaveAnnotationLayerChanges().FireAndForget();

            if (unselectAfter)
                UnselectAnnotations(annotations.ToArray());

            if (Multiselect)
                DisableMultiSelect(EditionMode.Edition);
        }

        private void GoToSetPublicLayerMode(object? originalView = null)
        {
            EnableAnnotationChangeLayerMode(originalView, true);
        }

        public void MakePrivateGroup(AnnotationViewModel annotation, bool unselectAfter = true)
        {
            MakePrivateGroup(new[] { annotation }, unselectAfter);
        }

        /// <summary>
        /// Same pattern as MakePrivate, but for measure groups: the private default measure group
        /// is chosen with GetDefaultMeasureGroup(true).
        /// </summary>
        public void MakePrivateGroup(IEnumerable<AnnotationViewModel> annotations, bool unselectAfter = true)
        {
            var measureGroup = GetDefaultMeasureGroup(true);
            ChangeMeasureAnnotationsToGroup(measureGroup.Id, annotations);
            SaveMeasureGroupChanges().FireAndForget();

            if (unselectAfter)
                UnselectAnnotations(annotations.ToArray());

            if (Multiselect)
                DisableMultiSelect(EditionMode.Edition);
        }

        public void MakePublicGroup(AnnotationViewModel annotation, bool unselectAfter = true)
        {
            MakePublicGroup(new[] { annotation }, unselectAfter);
        }

        public void MakePublicGroup(IEnumerable<AnnotationViewModel> annotations, bool unselectAfter = true)
        {
            // Like MakePublic, a project without a public default opens the group-picking mode
            // instead.
            if (_projectDisablePublicDefaultLayer)
            {
                EnableAnnotationChangeMeasureGroupMode();
                return;
            }

            var measureGroup = GetDefaultMeasureGroup(false);
            ChangeMeasureAnnotationsToGroup(measureGroup.Id, annotations);
            SaveMeasureGroupChanges().FireAndForget();

            if (unselectAfter)
                UnselectAnnotations(annotations.ToArray());

            if (Multiselect)
                DisableMultiSelect(EditionMode.Edition);
        }


        /// <summary>
        /// Only the first annotation still in the Initialized state is looked at. Nothing happens
        /// without one, without a project, or when the annotation has no layer.
        /// </summary>
        public async Task SwitchNewAnnotationDefaultLayer()
        {
            AnnotationViewModel? newAnnotation = MyAnnotations.FirstOrDefault(a => a.State == AnnotationState.Initialized);
            if (newAnnotation is null)
            {
                return;
            }
            
            var simpleProject = await _projectService.GetSimpleProject(_document.ProjectId);
            if(simpleProject is null || newAnnotation.Layer is null)
            {
                return;
            }

            // The annotation goes private when the role cannot change visibility, when the project
            // disables the public default, or when it sits on the public default but the account
            // does not want public markups. Example: role allowed, project allows public, layer
            // IsPublicDefault, NewMarkupsArePublic false, so MakePrivate runs.
            if (!(simpleProject.ProjectRole.CanMakePublicOrPrivate() && !_projectDisablePublicDefaultLayer)
                || (newAnnotation.Layer.IsPublicDefault && !_accountService.Account.NewMarkupsArePublic))
            {
                MakePrivate(newAnnotation, false);
                return;
            }

            // Example: role and project allow it, the layer is the private default,
            // NewMarkupsArePublic is true, and the annotation is neither an area with openings nor
            // a count, so MakePublic runs. Passing false keeps the annotation selected.
            if (newAnnotation.AnnotationType != AnnotationType.MeasureAreaWithOpenings &&
                !newAnnotation.IsCount &&
                newAnnotation.Layer.IsPrivateDefault &&
                _accountService.Account.NewMarkupsArePublic)
            {
                MakePublic(newAnnotation, false);
            }
        }


        public async Task Remove(Annotation annotation)
        {
            await Remove([annotation]);
        }

        /// <summary>
        /// The removal is stored as IsActive false with IsDirty true. forceUpdateOnly makes the
        /// save call UpdateAll instead of InsertOrUpdateAll.
        /// </summary>
        public async Task Remove(Annotation[] annotations, bool skipSyncUp = false)
        {
            if (!annotations.Any())
            {
                return;
            }

            foreach (var annotation in annotations)
            {
                annotation.IsDirty = true;
                annotation.IsActive = false;
            }
            await SaveAndSync(annotations, skipSyncUp, true);
        }

        public async Task SaveAndSync(Annotation annotation, bool skipSyncUp = false)
        {
            await SaveAndSync(new[] { annotation }, skipSyncUp);
        }

        /// <summary>
        /// Tracking the local write lets WaitForLocalWrites wait for it. SyncUp starts only after
        /// the local write has finished, so it reads the saved state.
        /// </summary>
        public async Task SaveAndSync(Annotation[] annotations, bool skipSyncUp = false, bool forceUpdateOnly = false)
        {
            if (!annotations.Any())
            {
                return;
            }

            await _localWrites.Track(SaveLocally(annotations, skipSyncUp, forceUpdateOnly));

            if (!skipSyncUp)
            {
                await SyncUp();
            }
        }

        // Waits until every local annotation write started so far has finished.
        public Task WaitForLocalWrites() => _localWrites.WaitForPending();
        /// <summary>
        /// Holding _syncUpLock keeps this write from overlapping other work that takes the same
        /// lock. A failed write is logged and handled, not rethrown, and the document flags below
        /// are still updated.
        /// </summary>
        private async Task SaveLocally(Annotation[] annotations, bool skipSyncUp, bool forceUpdateOnly)
        {
            var userDb = await GetUserDb();
            var annotationRepo = await userDb.GetRepository<Annotation>();
            var documentRepo = await userDb.GetRepository<Document>();
            try
            {
                using (await _syncUpLock.LockAsync())
                {
                    var saveTask = forceUpdateOnly ? annotationRepo.UpdateAll(annotations) : annotationRepo.InsertOrUpdateAll(annotations);
                    await saveTask;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, $"SaveAndSync Failed; forceUpdateOnly = {forceUpdateOnly}; skipSyncUp = {skipSyncUp}");
                await HandleSaveAnnotationsException(annotations);
            }

            // Grouped per document. If any annotation in a group is active, the flag may be set;
            // otherwise it may be cleared. Example: one removed and one active annotation in the
            // same document take the active branch.
            var grouping = annotations.GroupBy(x => x.DocumentId);
            foreach (var document in grouping)
            {
                await UpdateDocumentAnnotatedInfoIfNeeded(annotationRepo, documentRepo, document.Key, document.Any(x => x.IsActive));
            }
        }

        /// <summary>
        /// The alert is started first and awaited last, so the recovery sync and the direct server
        /// upload run while it is on screen. Offline, only the alert is shown.
        /// </summary>
        private async Task HandleSaveAnnotationsException(Annotation[] annotations)
        {
            var alertTask = _asyncAlert.ShowSystem(Localize("annotation_save_failed_title"), Localize("annotation_save_failed_message"), Localize("ok"), null);
            if (_connectivityService.IsConnected)
            {
                // Trigger a full synchronization
                await SyncUp().Safe();

                // Send the annotations that failed to save to the server
                var requestData = new LayersUpdateObject(null, annotations, null);
                await _documentServiceClient.UpdateLayers(requestData).Safe();
            }
            await alertTask;
        }

        /// <summary>
        /// The count runs only when the stored flag could change, so a document whose flag already
        /// matches costs one lookup. Issue annotations and other owners' annotations never count.
        /// If _lastAccount is null, the query compares OwnerId with null.
        /// </summary>
        private async Task UpdateDocumentAnnotatedInfoIfNeeded(IRepository<Annotation> annotationRepo, IRepository<Document> documentRepo, Guid documentId, bool annotationIsActive)
        {
            var document = await documentRepo.Find(documentId);
            if (document == null) return;

            var lastAccountId = _lastAccount?.Id;
            if (annotationIsActive)
            {
                if (!document.HasMyAnnotations)
                {
                    var nonIssueAnnotationsCount = await annotationRepo.AsQueryable().Where(x => x.DocumentId == document.Id && x.IsActive && x.OwnerId == lastAccountId && x.AnnotationType != AnnotationType.Issue).CountAsync();
                    if (nonIssueAnnotationsCount > 0)
                    {
                        // The stored flag is updated before the message is published, so
                        // subscribers that read the document see the new value.
                        document.HasMyAnnotations = true;
                        await documentRepo.Update(document);

                        _messenger.Publish(new AnnotatedDocumentInfoUpdatedMessage(this, documentId, true));
                    }
                }
            }
            else
            {
                if (document.HasMyAnnotations)
                {
                    var myActiveAnnotationsInDocument = await annotationRepo.AsQueryable().Where(x => x.DocumentId == document.Id && x.IsActive && x.OwnerId == lastAccountId && x.AnnotationType != AnnotationType.Issue).CountAsync();
                    if (myActiveAnnotationsInDocument == 0)
                    {
                        document.HasMyAnnotations = false;
                        await documentRepo.Update(document);

                        _messenger.Publish(new AnnotatedDocumentInfoUpdatedMessage(this, documentId, false));
                    }
                }
            }
        }

        /// <summary>
        /// Reads the stored annotation by id straight from the local repository, without looking at
        /// view models.
        /// </summary>
        public async Task<Annotation> GetAnnotation(Guid annotationId)
        {
            var userDb = await GetUserDb();
            var annotationRepo = await userDb.GetRepository<Annotation>();

            return await annotationRepo.Get(annotationId);
        }

        #endregion
    }
}
