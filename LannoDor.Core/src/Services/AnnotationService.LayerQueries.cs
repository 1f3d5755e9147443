/*
 * Keeps the layer-level bookkeeping for annotations: it moves annotations between layers, reads
 * and finds layers and issue annotations, and reconciles default layers when pages or folders
 * change. Layer moves are recorded in _annotationLayerChanges as one entry per annotation holding
 * its original layer, so a move back cancels the entry. Lookups prefer the in-memory AllLayers and
 * fall back to repositories in the user database, reached through GetUserDb. Multi-page and folder
 * queries first check the viewer, held by a weak reference, and then create default layers that
 * are missing so that every page or document gets an id.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Linq.Expressions;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.PlatformConfiguration;
using MvvmCross;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.Annotations;
using LannoDor.Core.Extensions;
using LannoDor.Core.Helpers;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Services.Entities;
using LannoDor.Core.ViewModels;
using LannoDor.Core.ViewModels.Annotations;
using LannoDor.Core.ViewModels.Viewer;
using LannoDor.Database;
using LannoDor.Logging;
using ProjectRole = LannoDor.Client.Entities.ProjectRole;
using System.Reactive.Subjects;

namespace LannoDor.Core.Services;

public partial class AnnotationService : IAnnotationService
{
    /// <summary>
    /// Keeps only net moves. An annotation on layer A moved to B records {A}. A later move to C
    /// keeps {A}, and a move back to A removes the record, so nothing is pending.
    /// </summary>
    private void ChangeAnnotationsToLayer(Guid layerId, IEnumerable<AnnotationViewModel> annotations)
    {
        // Annotations flagged CannotChangeLayer are skipped entirely: their LayerId is untouched
        // and no change record is added.
        foreach (var annotation in annotations.Where(a => !a.CannotChangeLayer))
        {
            var annotationLayerChange = _annotationLayerChanges.FirstOrDefault(x => x.AnnotationId == annotation.Id);
            if (annotationLayerChange != null)
            {
                // When the target is some other layer, the existing record stays as it is, so
                // OriginalLayerId always remains the layer from before the first move.
                if (annotationLayerChange.OriginalLayerId == layerId)
                {
                    _annotationLayerChanges.Remove(annotationLayerChange);
                }
            }
            else
            {
                _annotationLayerChanges.Add(new AnnotationLayerChange
                {
                    AnnotationId = annotation.Id,
                    OriginalLayerId = annotation.LayerId
                });
            }

            // This must come after the bookkeeping, because a new record reads annotation.LayerId
            // as the original layer before it is overwritten here.
            annotation.LayerId = layerId;
        }
    }

    private Task<IDatabaseConnection> GetUserDb()
    {
        return _db.GetUserDatabase(_accountService.Account, true);
    }

    public async Task<IEnumerable<Layer>> GetConnectedLayers(Guid connectedLayerId, Guid? folderLayerId = null)
    {
        var userDb = await GetUserDb();
        var layerRepo = await userDb.GetRepository<Layer>();
        List<Layer> layers;

        // With a folder layer id, one OR query returns the layers connected to the page layer
        // together with those connected to the folder layer.
        if (folderLayerId.HasValue)
        {
            layers = await layerRepo.List(x =>
                x.ConnectedWithLayerId == connectedLayerId || x.ConnectedWithFolderLayerId == folderLayerId);
        }
        else
        {
            layers = await layerRepo.List(x => x.ConnectedWithLayerId == connectedLayerId);
        }

        return layers;
    }

    public async Task<IEnumerable<Layer>> GetVisibleLayers(bool allPages = false)
    {
        // A layer counts as visible only if it has a Layer, is itself visible and all its
        // annotations are visible. A layer with no annotations passes, because All on an empty set
        // is true.
        var layers = AllLayers
            .Where(l => l.Layer != null && l.IsVisible && l.Annotations.All(a => a.IsVisible))
            .Select(l => l.Layer.ToLayer());

        if (!allPages)
        {
            return layers;
        }

        // For all pages, each visible layer is swapped for every layer sharing its
        // ConnectedWithLayerId. The repository is queried once per layer, concurrently, without a
        // folder id, and the per-page results are flattened.
        var layerTasks = layers.Select(layer => GetConnectedLayers(layer.ConnectedWithLayerId));
        var connectedLayersForAllPages = await Task.WhenAll(layerTasks);
        return connectedLayersForAllPages.SelectMany(pageLayers => pageLayers);
    }

    public IEnumerable<AnnotationViewModel> GetVisibleIssues()
    {
        // Issues come from the user's own layers marked public default plus PublicDefaultLayers,
        // and only visible issue annotations are kept.
        return MyLayers.Where(l => l.IsPublicDefault)
            .Concat(PublicDefaultLayers)
            .SelectMany(l => l.Annotations)
            .Where(a => a.IsIssue && a.IsVisible);
    }

    /// <summary>
    /// Searches memory first. Only on a miss does it sync the document down and then search
    /// storage, and the result is still null if neither finds the issue.
    /// </summary>
    public async Task<AnnotationViewModel> FindIssueAnnotation(Document document, Guid issueId)
    {
        var issueAnnotation = FindIssueAnnotationFromLayers(document, issueId);
        if (issueAnnotation != null)
        {
            return issueAnnotation;
        }

        await SyncDown(document.Id);
        return await FindIssueAnnotationFromRepo(document, issueId);
    }

    private AnnotationViewModel? FindIssueAnnotationFromLayers(Document document, Guid issueId)
    {
        // Only issue annotations are searched. The first one whose issue info matches is wrapped
        // in a new view model, separate from the one held in the layer.
        var annotation = AllLayers
            .SelectMany(layer => layer.Annotations.Where(annotation => annotation.AnnotationType == AnnotationType.Issue))
            .FirstOrDefault(annotation => annotation.IssueAnnotationInfo?.IssueId == issueId);

        return annotation == null ? null : new AnnotationViewModel(annotation, document, _accountService.Account.Id);
    }

    private async Task<AnnotationViewModel?> FindIssueAnnotationFromRepo(Document document, Guid issueId)
    {
        // Reads the document's layers from storage rather than AllLayers, so annotations brought
        // in by the preceding SyncDown are found.
        var layers = await GetLayersForDocument(document, 1, _projectRole, false, null, null, [], null, null);
        var annotation = layers
            .SelectMany(layer => layer.Annotations.Where(annotation => annotation.AnnotationType == AnnotationType.Issue))
            .FirstOrDefault(annotation => annotation.IssueAnnotationInfo?.IssueId == issueId);

        return annotation == null ? null : new AnnotationViewModel(annotation, document, _accountService.Account.Id);
    }

    private async Task<IEnumerable<Guid>> GetAllPagesDefaultLayerIds(bool isPrivateDefault = true)
    {
        // Returns nothing when the viewer has been released or shows a document other than
        // _document.
        var document = DocumentViewerViewModel?.DocumentItemViewModel?.Document;
        if (document == null || document.Id != _document.Id)
        {
            return [];
        }

        var userDb = await GetUserDb();
        var layerRepo = await userDb.GetRepository<Layer>();

        // The private and public default flags are required to be opposite, so one call gathers
        // one kind of default layer.
        var layersInDb = await layerRepo.List(x => x.DocumentId == document.Id && x.IsPrivateDefault == isPrivateDefault && x.IsPublicDefault == !isPrivateDefault && x.IsActive);
        var layerIds = layersInDb.Select(x => x.Id).ToList();

        // Pages without a stored layer get a new default layer. For example, with PageCount 5 and
        // stored layers on pages 1, 2 and 4, layers are created for pages 3 and 5, giving five
        // ids. New layers reuse the first stored layer's connected id, or null when none is
        // stored.
        if (document.PageCount > layerIds.Count)
        {
            var connectedLayerId = layersInDb.FirstOrDefault()?.ConnectedWithLayerId;
            var pagesToAdd = Enumerable.Range(1, document.PageCount).Except(layersInDb.Select(x => x.Page));

            foreach (var page in pagesToAdd)
            {
                var layer = CreateDefaultLayer(isPrivateDefault, page, connectedLayerId);
                layerIds.Add(layer.Id);
            }
        }

        return layerIds;
    }

    private async Task<IEnumerable<Guid>> GetAllPagesConnectedLayerIds(Guid connectedLayerId)
    {
        var userDb = await GetUserDb();
        var layerRepo = await userDb.GetRepository<Layer>();
        var layersInDb = await layerRepo.List(x => x.DocumentId == _document.Id
                                                   && x.ConnectedWithLayerId == connectedLayerId && x.IsActive);
        // ToList fixes the ids so the result is not re-enumerated against the query.
        var layerIds = layersInDb.Select(x => x.Id);
        return layerIds.ToList();
    }

    private async Task<IEnumerable<DocumentLayerReference>> GetAllFolderDocumentsDefaultLayerReferences(
        bool isPrivateDefault = true)
    {
        var sourceDocument = DocumentViewerViewModel?.DocumentItemViewModel?.Document;
        if (sourceDocument == null || sourceDocument.Id != _document.Id)
        {
            return [];
        }

        var folderDocuments = await _documentService.GetFolderDocuments(sourceDocument.ProjectId, sourceDocument.ParentFolderId);
        var documentIds = folderDocuments.Select(d => d.Id).ToArray();

        var userDb = await GetUserDb();
        var layerRepo = await userDb.GetRepository<Layer>();

        // Only the page-1 default layer of each folder document owned by the current account is
        // loaded, in one query over the folder's document ids.
        var layersInDb = await layerRepo.List(
            documentIds,
            ids => l => ids.Contains(l.DocumentId)
                                        && l.IsPrivateDefault == isPrivateDefault
                                        && l.IsPublicDefault == !isPrivateDefault
                                        && l.Page == 1
                                        && l.IsActive
                                        && l.OwnerId == _accountService.Account.Id);

        return folderDocuments
            .Select(d =>
            {
                // A document with no matching layer gets a new page-1 default layer, so the result
                // holds exactly one reference per folder document.
                var layer = layersInDb.FirstOrDefault(l => l.DocumentId == d.Id) ??
                            CreateDefaultLayer(isPrivateDefault, d, 1, connectedLayerId: null);
                return new DocumentLayerReference { Document = d, LayerId = layer.Id };
            }).ToArray();
    }

    private async Task<IEnumerable<DocumentLayerReference>> GetAllFolderDocumentsConnectedLayerReferences(
        Guid connectedLayerId)
    {
        var sourceDocument = DocumentViewerViewModel?.DocumentItemViewModel?.Document;
        if (sourceDocument == null || sourceDocument.Id != _document.Id)
        {
            return [];
        }

        var folderDocuments = await _documentService.GetFolderDocuments(sourceDocument.ProjectId, sourceDocument.ParentFolderId);

        var userDb = await GetUserDb();
        var layerRepo = await userDb.GetRepository<Layer>();

        // Unlike the default-layer version, this is not limited to the folder's documents or the
        // owner. Documents with no connected page-1 layer are skipped below, so the result can be
        // shorter than the folder list.
        var layersInDb = await layerRepo.List(l => l.ConnectedWithFolderLayerId == connectedLayerId
                                    && l.Page == 1
                                    && l.IsActive);

        var documentReferences = new List<DocumentLayerReference>();
        foreach (var document in folderDocuments)
        {
            var layer = layersInDb.FirstOrDefault(l => l.DocumentId == document.Id);
            if (layer == null)
            {
                continue;
            }

            documentReferences.Add(new DocumentLayerReference
            {
                Document = document,
                LayerId = layer.Id
            });
        }

        return documentReferences;
    }

    private async Task ConnectDefaultLayer(bool skipSync, List<Layer> layersInDb,
        IRepository<Layer> layerRepo, LayerViewModel previousDefaultLayer,
        Func<Layer, bool> defaultLayerSelector, bool isPrivate)
    {
        // Handles two page-change cases. A default layer is missing while sync is skipped, or a
        // cached default layer is connected only to itself while the previous page used a
        // different connection.
        var defaultLayer = layersInDb.FirstOrDefault(defaultLayerSelector);

        if (skipSync && previousDefaultLayer != null && defaultLayer == null)
        {
            /*
             * page 1 has its default layer from older version of the app (with ConnectedWithLayerId == Guid.Empty),
             * but page 2 has not, so we need to set the one from the previous views
             */

            var layer = CreateDefaultLayer(isPrivate, previousDefaultLayer.Layer.ConnectedWithLayerId, false);
            // The created layer is appended to the caller's layersInDb list, so the caller sees it
            // without querying again.
            layersInDb.Add(layer.Layer.ToLayer());
        }
        else if (defaultLayer != null && defaultLayer.Id == defaultLayer.ConnectedWithLayerId && previousDefaultLayer != null && defaultLayer.ConnectedWithLayerId != previousDefaultLayer.Layer.ConnectedWithLayerId)
        {
            /*
             * if we had selected a layer connected with another layer and then go to another page where the default layer is already cached,
             * we must connect to the same connected layer as the previous page and save it to db
             */

            defaultLayer.ConnectedWithLayerId = previousDefaultLayer.Layer.ConnectedWithLayerId;
            // Marks the relinked layer as changed before it is written, so the new connection is
            // stored as an edit.
            defaultLayer.IsDirty = true;
            await layerRepo.Update(defaultLayer);
        }
    }

    private LayerViewModel[] UpdateLayersWithRemoteDefaultLayerAnnotationsIfNeeded(LayerViewModel[] remoteLayers,
        Func<LayerViewModel, bool> defaultLayerSelector)
    {
        // When both sides have a default layer, remote annotations whose Id is absent locally are
        // added to the local layer. For example, local {a,b} and remote {b,c} gives a local layer
        // of {a,b,c}.
        var localDefaultLayer = AllLayers.FirstOrDefault(x => defaultLayerSelector(x));
        var remoteDefaultLayer = remoteLayers.FirstOrDefault(x => defaultLayerSelector(x));
        var hasBothDefaultLayers = localDefaultLayer != null && remoteDefaultLayer != null;
        if (!hasBothDefaultLayers)
        {
            return remoteLayers;
        }

        var missingAnnotations = remoteDefaultLayer.Annotations
            .Where(ra => localDefaultLayer.Annotations.All(la => la.Id != ra.Id))
            .ToArray();
        foreach (var annotation in missingAnnotations)
        {
            localDefaultLayer.Annotations.Add(annotation);
        }

        // The remote default layer is dropped from the result, so the caller keeps the merged
        // local one and does not replace it. If either default layer is missing, the remote array
        // is returned unchanged.
        return remoteLayers.Where(v => !defaultLayerSelector(v)).ToArray();
    }

    public LayerViewModel SelectedLayer
    {
        get
        {
            // Every read of this property first calls UnselectAnnotationFilterIfNeeded, so the
            // getter has a side effect.
            UnselectAnnotationFilterIfNeeded(true);
            var selectedLayer = AllLayers.FirstOrDefault(x => x.IsSelected);
            if (selectedLayer != null)
            {
                return selectedLayer;
            }

            var privateDefaultLayerViewModel = GetPrivateDefault();
            var publicDefaultLayerViewModel = GetPublicDefault();

            // With no layer selected, the public default is chosen only when the project allows
            // it, the account makes new markups public and CanMakePublicOrPrivate is true.
            // Otherwise the private default is used.
            if (!_projectDisablePublicDefaultLayer && _accountService.Account.NewMarkupsArePublic &&
                CanMakePublicOrPrivate)
            {
                return publicDefaultLayerViewModel;
            }

            return privateDefaultLayerViewModel;
        }
    }

    public void EnableAnnotationChangeLayerMode(object originalView = null, bool publicLayersOnly = false)
        => DocumentViewerViewModel.EnableAnnotationChangeLayerMode(originalView, publicLayersOnly);

    public void EnableAnnotationChangeMeasureGroupMode() => DocumentViewerViewModel.EnableAnnotationChangeMeasureGroupMode();

    #region Helpers

    /// <summary>
    /// The subject is exposed only as an observable, so subscribers can listen but cannot publish
    /// layer moves.
    /// </summary>
    public IObservable<AnnotationLayerMove[]> ObserveLayerMovesSaved() => _layerMovesSavedSubject;

    /// <summary>
    /// A weak reference lets the service point at the viewer without keeping it alive. The property
    /// below returns null when the reference was never set or its target has been collected.
    /// </summary>
    private WeakReference<DocumentViewerViewModel>? WeakDocumentViewerViewModel { get; set; }
    private DocumentViewerViewModel DocumentViewerViewModel
    {
        get
        {
            if (WeakDocumentViewerViewModel is null)
            {
                return null;
            }

            return WeakDocumentViewerViewModel.TryGetTarget(out var DocumentViewerViewModel) ? DocumentViewerViewModel : null;
        }
    }

    #endregion
}
