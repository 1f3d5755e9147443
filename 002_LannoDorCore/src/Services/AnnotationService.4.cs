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
    private void ChangeAnnotationsToLayer(Guid layerId, IEnumerable<AnnotationViewModel> annotations)
    {
        // Annotations flagged CannotChangeLayer are skipped entirely and get no change record.
        foreach (var annotation in annotations.Where(a => !a.CannotChangeLayer))
        {
            // An annotation keeps only one change record, holding the layer it had before its
            // first move, however many moves follow.
            var annotationLayerChange = _annotationLayerChanges.FirstOrDefault(x => x.AnnotationId == annotation.Id);
            if (annotationLayerChange != null)
            {
                // Moving back to the recorded original layer cancels the change, so round trips
                // leave no pending move behind.
                if (annotationLayerChange.OriginalLayerId == layerId)
                {
                    _annotationLayerChanges.Remove(annotationLayerChange);
                }
            }
            else
            {
                // The first move records the current layer as the original; this must run before
                // LayerId is overwritten below.
                _annotationLayerChanges.Add(new AnnotationLayerChange
                {
                    AnnotationId = annotation.Id,
                    OriginalLayerId = annotation.LayerId
                });
            }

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

        if (folderLayerId.HasValue)
        {
            // When a folder layer id is given, layers connected to either the page layer or the
            // folder layer are returned in one list.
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
        // A layer counts as visible only if it and every one of its annotations are visible. A
        // layer with no annotations passes the All check.
        var layers = AllLayers
            .Where(l => l.Layer != null && l.IsVisible && l.Annotations.All(a => a.IsVisible))
            .Select(l => l.Layer.ToLayer());

        if (!allPages)
        {
            return layers;
        }

        // Every visible layer triggers its own connected-layer query, and all of them run at once
        // through Task.WhenAll. The results are flattened, so one layer reached from two visible
        // layers shows up twice.
        var layerTasks = layers.Select(layer => GetConnectedLayers(layer.ConnectedWithLayerId));
        var connectedLayersForAllPages = await Task.WhenAll(layerTasks);
        return connectedLayersForAllPages.SelectMany(pageLayers => pageLayers);
    }

    public IEnumerable<AnnotationViewModel> GetVisibleIssues()
    {
        // Issues come from the public default layers plus any of the user's own layers flagged as
        // public default; private default layers are never searched.
        return MyLayers.Where(l => l.IsPublicDefault)
            .Concat(PublicDefaultLayers)
            .SelectMany(l => l.Annotations)
            .Where(a => a.IsIssue && a.IsVisible);
    }

    public async Task<AnnotationViewModel> FindIssueAnnotation(Document document, Guid issueId)
    {
        var issueAnnotation = FindIssueAnnotationFromLayers(document, issueId);
        if (issueAnnotation != null)
        {
            return issueAnnotation;
        }

        // If the issue is not in the layers already loaded, the document is synced and then the
        // repository is searched. The call can still return null after the sync.
        await SyncDown(document.Id);
        return await FindIssueAnnotationFromRepo(document, issueId);
    }

    private AnnotationViewModel? FindIssueAnnotationFromLayers(Document document, Guid issueId)
    {
        // Only File annotations are searched. The first one whose issue label matches is wrapped
        // in a new view model, separate from the one held in the layer.
        var annotation = AllLayers
            .SelectMany(layer => layer.Annotations.Where(annotation => annotation.AnnotationType == AnnotationType.File))
            .FirstOrDefault(annotation => annotation.IssueLabel.IssueId == issueId);

        return annotation == null ? null : new AnnotationViewModel(annotation, document, _accountService.Account.Id);
    }

    private async Task<AnnotationViewModel?> FindIssueAnnotationFromRepo(Document document, Guid issueId)
    {
        var documentViewerViewModel = Mvx.IoCProvider.Resolve<DocumentViewerViewModel>();
        // Layers are loaded for page 1 with sync enabled, with no previous selection, and with no
        // hidden connected layers.
        var layers = await GetLayersForDocument(document, 1, documentViewerViewModel.ProjectRole, false, null, null, [], null, null);
        var annotation = layers
            .SelectMany(layer => layer.Annotations.Where(annotation => annotation.AnnotationType == AnnotationType.File))
            .FirstOrDefault(annotation => annotation.IssueLabel.IssueId == issueId);

        return annotation == null ? null : new AnnotationViewModel(annotation, document, _accountService.Account.Id);
    }

    private async Task<IEnumerable<Guid>> GetAllPagesDefaultLayerIds(bool isPrivateDefault)
    {
        var document = DocumentViewerViewModel?.DocumentItemViewModel?.Document;
        // This returns an empty list unless the viewer shows the document this service was
        // initialised with.
        if (document == null || document.Id != _document.Id)
        {
            return [];
        }

        var userDb = await GetUserDb();
        var layerRepo = await userDb.GetRepository<Layer>();

        // A default layer must be exactly one kind: the private flag and the public flag are
        // opposites, and only active rows count.
        var layersInDb = await layerRepo.List(x => x.DocumentId == document.Id && x.IsPrivateDefault == isPrivateDefault && x.IsPublicDefault == !isPrivateDefault && x.IsActive);
        var layerIds = layersInDb.Select(x => x.Id).ToList();

        // When there are fewer layers than pages, pages 1 to PageCount with no layer get a new
        // default layer. For example, with PageCount 3 and layers on page 1 only, pages 2 and 3
        // are created, reusing the first layer's connected id.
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
        var layerIds = layersInDb.Select(x => x.Id);
        return layerIds.ToList();
    }

    private async Task<IEnumerable<DocumentLayerReference>> GetAllFolderDocumentsDefaultLayerReferences(
        bool isPrivateDefault)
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

        // For each folder document, only the current user's active page-1 default layer of the
        // requested kind is used. A document without one gets a new default layer.
        var layersInDb = await layerRepo.List(
            ids: documentIds,
            predicateBuild: ids => l => ids.Contains(l.DocumentId)
                                        && l.IsPrivateDefault == isPrivateDefault
                                        && l.IsPublicDefault == !isPrivateDefault
                                        && l.Page == 1
                                        && l.IsActive
                                        && l.OwnerId == _accountService.Account.Id);

        return folderDocuments
            .Select(d =>
            {
                var layer = layersInDb.FirstOrDefault(l => l.DocumentId == d.Id) ??
                            CreateDefaultLayer(isPrivateDefault, d, connectedLayerId: null);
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

        // Connected folder layers are matched on page 1 only. Documents with no such layer are
        // left out and not created.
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
        var defaultLayer = layersInDb.FirstOrDefault(defaultLayerSelector);

        // With sync skipped, a page that has no default layer gets a new one connected like the
        // previous page's. The new layer is added to layersInDb, not saved here.
        if (skipSync && previousDefaultLayer != null && defaultLayer == null)
        {
            /*
             * page 1 has its default layer from older version of the app (with ConnectedWithLayerId == Guid.Empty),
             * but page 2 has not, so we need to set the one from the previous views
             */

            var layer = CreateDefaultLayer(isPrivate, previousDefaultLayer.Layer.ConnectedWithLayerId, false);
            // A default layer still connected to itself is re-pointed at the previous page's
            // connected layer and saved as dirty.
            layersInDb.Add(layer.Layer.ToLayer());
        }
        else if (defaultLayer != null && defaultLayer.Id == defaultLayer.ConnectedWithLayerId && previousDefaultLayer != null && defaultLayer.ConnectedWithLayerId != previousDefaultLayer.Layer.ConnectedWithLayerId)
        {
            /*
             * if we had selected a layer connected with another layer and then go to another page where the default layer is already cached,
             * we must connect to the same connected layer as the previous page and save it to db
             */

            defaultLayer.ConnectedWithLayerId = previousDefaultLayer.Layer.ConnectedWithLayerId;
            defaultLayer.IsDirty = true;
            await layerRepo.Update(defaultLayer);
        }
    }

    public async Task InitializeForDocument(Document document, int page,
        DocumentViewerViewModel viewModel, bool isFirstLaunch, bool preventSync, CancellationToken token)
    {
        var project = viewModel.Project;
        // The page number is passed on as the page to load layers for.
        var rootDocumentPath = page;
        _projectDisablePublicDefaultLayer = project.DisablePublicDefaultLayer ?? false;

        var analysisRepo = Analysis.Current;
        var plansFolder = _db.PlansFolder;
        var userId = _accountService.Account.Id;
        var userDb = await GetUserDb();
        var parentFolderId = document.ParentFolderId;

        // The viewer is held by a weak reference, so this service does not keep a closed viewer
        // alive.
        WeakDocumentViewerViewModel = new WeakReference<DocumentViewerViewModel>(viewModel);

        _document = document;

        // Passing null takes the selection state from the layers loaded before, so it has to run
        // before the new layers replace them.
        var (previouslySelectedLayerConnectedWithId, previouslySelectedFolderLayerId, hiddenConnectedLayerIds, previousPrivateDefaultLayer, previousPublicDefaultLayer)
            = ExtractInfoFromLayers(null);

        ProjectHasUnreadAnnotations = document.HasUnreadAnnotations;

        document.Path = _db.GetDocumentPath(document.Id);

        var layers = await GetLayersForDocument(document, rootDocumentPath, project.Role, preventSync,
            previouslySelectedLayerConnectedWithId, previouslySelectedFolderLayerId, hiddenConnectedLayerIds, previousPrivateDefaultLayer, previousPublicDefaultLayer);

        if (isFirstLaunch)
        {
            var issues = GetVisibleIssues();
            foreach (var issue in issues)
            {
                // On first launch, open issues are added to the issue list once each. Closed
                // issues and ones already listed are skipped.
                var issueAlreadyExists = IssuesViewModel.Issues.Any(iss => iss.AnnotationId == issue.Id);
                if (issueAlreadyExists || issue.IssueLabel.State == IssueState.Closed)
                {
                    continue;
                }

                issue.IsHighlighted = issue.IsOpen;
                IssuesViewModel.Issues.Add(issue);
            }
        }

        var settingService = Mvx.IoCProvider.Resolve<ISettingService>();
        if (settingService.GetIsAnnotationHidden(_accountService.Account.Email, project.Id))
        {
            await RunOnMainThread(() => { ProjectRoom.IsVisible = false; });
        }

        if (settingService.GetHasUnreadAnnotations(project.Id))
        {
            async Task MarkAllDocumentsRead()
            {
                await _documentService.MarkAllDocumentsRead(project);
            }

            // Marking documents read is started without awaiting it, so it does not hold up
            // opening the document.
            _ = MarkAllDocumentsRead();
        }

        // Any exception from dismissing the snackbar is caught and discarded, so it cannot stop
        // the document from opening.
        try
        {
            Snackbar?.Dismiss();
        }
        catch (Exception e)
        {
            _ = e;
        }

        // Cancellation is checked only here, after loading finishes and before the annotations are
        // applied to the view.
        token.ThrowIfCancellationRequested();

        SetDocumentAnnotations(
            document,
            layers,
            rootDocumentPath,
            _document.PageCount,
            isFirstLaunch,
            document.IssueState == IssueState.Open
            && Mvx.IoCProvider.Resolve<ILocationService>().AccountUserSetShowNearbyOpenIssues
            && Mvx.IoCProvider.Resolve<ILocationService>().AccountUserIsLocationSharingEnabled);
        // When the document reopens, only the issue count is refreshed; restoring saved drawings
        // happens on first launch only.
        if (!isFirstLaunch)
        {
            UpdateIssuesCount(userId);
            return;
        }

        UpdateDefaultLayerForNotFirstTimeUsing(preventSync, layers);

        var annotationRepo = await userDb.GetRepository<Annotation>();
        var connectedDocumentIds = AllLayers.Where(x => x.Layer is not null && x.Layer.IsConnectedLayer && x.Layer.ConnectedWithDocumentId != null).Select(x => x.Layer!.ConnectedWithDocumentId!.Value).ToArray();
        // Saved drawings by other users are gathered both for this document and for documents its
        // connected layers point to.
        var activeSavedDrawings = await annotationRepo.List(x =>
            x.DocumentId == document.Id
            && x.OwnerId != _accountService.Account.Id
            && x.DrawingTool != null);

        var activeSavedDrawingIds = activeSavedDrawings.Select(x => x.Id);
        if (project.LocalId != null)
        {
            // Copying drawing files is started without awaiting it, and only for projects that
            // have a local id.
            _ = _db.CopyDrawingFilesFromProject(userDb, [.. activeSavedDrawingIds], project.LocalId);
        }

        var activeConnectedDocumentSavedDrawings = await annotationRepo.List(x =>
            connectedDocumentIds.Contains((Guid)x.DocumentId!)
            && x.OwnerId != _accountService.Account.Id
            && x.DrawingTool != null);

        var activeConnectedDocumentSavedDrawingIds = activeConnectedDocumentSavedDrawings.Select(x => x.Id);
        if (project.LocalId != null)
        {
            _ = _db.CopyDrawingFilesFromProject(userDb, [.. activeConnectedDocumentSavedDrawingIds], project.LocalId);
        }

        activeSavedDrawings = [.. activeSavedDrawings, .. activeConnectedDocumentSavedDrawings];
        activeSavedDrawingIds = [.. activeSavedDrawingIds, .. activeConnectedDocumentSavedDrawingIds];

        MovingSystemAnnotationsToLocal([.. activeSavedDrawings]);
        await _db.MoveAttributeSchemeFiles(plansFolder, userId, userDocument: document,
            drawingsToSearchIn: [.. activeSavedDrawingIds], documentRootId: parentFolderId);

        var layerRepo = await userDb.GetRepository<Layer>();
        List<Layer> layersInDb = [];
        if (connectedDocumentIds.Length > 0)
        {
            layersInDb = await layerRepo.List(x => connectedDocumentIds.Contains((Guid)x.ConnectedWithDocumentId!));
        }

        var activeSavedDrawingAnalysisAnnotationsGrouped =
            (await analysisRepo.GetAnalysisAnnotationsByInitialIds(activeSavedDrawingIds, true)).GroupBy(x =>
                x.InitialAnnotationId);
        var activeSavedConnectedDocumentDrawingAnalysisAnnotationsGrouped =
            (await analysisRepo.GetAnalysisAnnotationsByInitialIds(activeSavedDrawingIds, true)).GroupBy(x =>
                x.InitialAnnotationId);
        foreach (var layer in layers)
        {
            foreach (var annotationViewModel in layer.Annotations)
            {
                // Only annotation types numbered 15 or above, other than System, are matched
                // against saved drawings.
                if (!((int)annotationViewModel.AnnotationType < 15) && annotationViewModel.AnnotationType != AnnotationType.System)
                {
                    Layer linkedLayer = layersInDb.FirstOrDefault(x => x.Id == annotationViewModel.LayerId) ?? layer.Layer;
                    var docSource = await _documentService.GetDocumentFromDocSourceItem(_db, userDb, user => user.Id == _accountService.Account.Id, linkedLayer.ConnectedWithDocumentId);

                    var annotationDrawing =
                        activeSavedDrawings.FirstOrDefault(x => x.Id == annotationViewModel.Id);
                    var savedDrawing = SavedDrawings.FirstOrDefault(x => x.Id == annotationViewModel.Id);
                    // If this user is not a participant and there is no local saved drawing, the
                    // stored drawing is turned off and detached from its layer. The save is not
                    // awaited.
                    if (annotationDrawing != null && savedDrawing == null && project != null &&
                        project.IsParticipant == false)
                    {
                        annotationDrawing.IsDrawingActive = false;
                        annotationDrawing.ReferencedLayerId = null;
                        annotationRepo.SaveItem(annotationDrawing);
                    }
                    else if (savedDrawing != null)
                    {
                        SetMyLayer(savedDrawing.Layer);
                        UpdateSelectedMyLayer(savedDrawing.Layer);
                        await SetSavedDrawingAsCurrent(savedDrawing, false, true);
                        savedDrawing.DrawingColor = new DrawingColor(annotationViewModel.DrawingColor.Hex, 100);
                        savedDrawing.AddText(annotationViewModel.TextValue,
                            annotationViewModel.Rotation,
                            new DrawingColor(annotationViewModel.TextBackgroundColor.Hex, annotationViewModel.TextBackgroundColor.Opacity),
                            annotationViewModel.IsTextBold,
                            new DrawingColor(annotationViewModel.TextColor.Hex, annotationViewModel.TextColor.Opacity),
                            annotationViewModel.FontSize,
                            annotationViewModel.FontFamily);
                        // The replies are copied to a list first, because removing from the
                        // collection while iterating over it would throw.
                        foreach (var reply in annotationViewModel.Replies.ToList())
                        {
                            annotationViewModel.Replies.Remove(reply);
                        }
                        annotationViewModel.IsOutsidePage = isDrawingOutsidePage(savedDrawing);
                        annotationDrawing.DrawingColor = savedDrawing.DrawingColor.Hex;
                        annotationDrawing.ReferencedLayerId = layer.Layer.ConnectedWithLayerId;
                        annotationDrawing.IsDrawingActive = annotationViewModel.IsActive;
                        // Analysis annotations belong to another project's document only when the
                        // layer's document is from a different project; otherwise the open
                        // document is used.
                        if (activeSavedDrawingAnalysisAnnotationsGrouped.Any())
                        {
                            var analysisAnnotations = activeSavedDrawingAnalysisAnnotationsGrouped.FirstOrDefault(x =>
                                x.Key == annotationDrawing.Id)?.ToList();
                            if (analysisAnnotations != null)
                            {
                                foreach (var analysisAnnotation in analysisAnnotations)
                                {
                                    AnalysisAnnotationViewModel analysisAnnotationViewModel =
                                        new AnalysisAnnotationViewModel(annotationDrawing, analysisAnnotation,
                                            _accountService.Account.Id);
                                    annotationViewModel.AnalysisAnnotations.Add(analysisAnnotationViewModel);
                                    if (layer.Layer.Document != null && layer.Layer.Document.ProjectId !=
                                        _document.ProjectId && docSource != null)
                                    {
                                        docSource.AttributeScheme ??= _document.AttributeScheme;
                                        analysisAnnotationViewModel.Document = docSource;
                                    }
                                    else
                                    {
                                        analysisAnnotationViewModel.Document = _document;
                                    }
                                }
                            }
                        }

                        if (activeSavedConnectedDocumentDrawingAnalysisAnnotationsGrouped.Any())
                        {
                            var analysisAnnotations =
                                activeSavedConnectedDocumentDrawingAnalysisAnnotationsGrouped.FirstOrDefault(x =>
                                    x.Key == annotationDrawing.Id)?.ToList();
                            if (analysisAnnotations != null)
                            {
                                foreach (var analysisAnnotation in analysisAnnotations)
                                {
                                    AnalysisAnnotationViewModel analysisAnnotationViewModel =
                                        new AnalysisAnnotationViewModel(annotationDrawing, analysisAnnotation,
                                            _accountService.Account.Id);
                                    annotationViewModel.AnalysisAnnotations.Add(analysisAnnotationViewModel);
                                    if (layer.Layer.Document != null && layer.Layer.Document.ProjectId !=
                                        _document.ProjectId && docSource != null)
                                    {
                                        docSource.AttributeScheme ??= _document.AttributeScheme;
                                        analysisAnnotationViewModel.Document = docSource;
                                    }
                                    else
                                    {
                                        analysisAnnotationViewModel.Document = _document;
                                    }
                                }
                            }
                        }

                        // The handler is removed before it is added again, so restoring a drawing
                        // more than once never doubles the subscription.
                        savedDrawing.PropertyChanged -= onSavedDrawingPropertiesChanged;
                        savedDrawing.PropertyChanged += onSavedDrawingPropertiesChanged;
                        // Apply the annotation's shape type so shared drawings keep their correct form (line or circle).
                        savedDrawing.DrawingTool.ShapeType = ViewHelper.DrawingShapeTypeFromAnnotationType(annotationViewModel.AnnotationType) ?? savedDrawing.DrawingTool.ShapeType;
                        var touchDrawingContainer = DocumentViewerViewModel.View.ViewLayout.ViewContent<TouchDrawingContainer>();
                        if (touchDrawingContainer is not null)
                        {
                            // An active drawing takes its size from the drawing surface. An
                            // inactive one uses the annotation link view, with 0 when that view
                            // has no graphics view.
                            savedDrawing.DrawingTool.IsDrawingActive = savedDrawing.IsDrawingActive;
                            if (savedDrawing.IsDrawingActive)
                            {
                                savedDrawing.DrawingTool.ScaleIndependentWidth = touchDrawingContainer.DrawingSurface.Width;
                                savedDrawing.DrawingTool.ScaleIndependentHeight = touchDrawingContainer.DrawingSurface.Height;
                                savedDrawing.DrawingTool.SetScale(touchDrawingContainer.Zoom);
                            }
                            else
                            {
                                var annotationViewLink = DocumentViewerViewModel.View.ViewLayout.ViewContent<AnnotationViewLink>();
                                if (annotationViewLink is not null)
                                {
                                    savedDrawing.DrawingTool.ScaleIndependentWidth = annotationViewLink.LinkLayout.Element<ZoomableGraphicsView>()?.Width ?? 0;
                                    savedDrawing.DrawingTool.ScaleIndependentHeight = annotationViewLink.LinkLayout.Element<ZoomableGraphicsView>()?.Height ?? 0;
                                    savedDrawing.DrawingTool.SetScale(annotationViewLink.Zoom);
                                }
                            }

                            touchDrawingContainer.Drawables.Add(savedDrawing.DrawingTool);
                        }

                        // A drawing belonging to the current project is made current, then removed
                        // from the pending saved drawings.
                        if (project != null && savedDrawing.Layer.AssociatedProjectId == project.Id)
                        {
                            await SetSavedDrawingAsCurrent(savedDrawing, false);
                            RemoveSavedDrawing(savedDrawing);
                        }
                    }
                }
            }
        }

        UpdateSelectedMyLayerIfCurrentPageHasNoAnnotations();

        UpdateCanChangeLayerProperty();
        UpdateIssuesCount(userId);
    }

    private LayerViewModel[] UpdateLayersWithRemoteDefaultLayerAnnotationsIfNeeded(LayerViewModel[] remoteLayers,
        Func<LayerViewModel, bool> defaultLayerSelector)
    {
        var localDefaultLayer = AllLayers.FirstOrDefault(x => defaultLayerSelector(x));
        var remoteDefaultLayer = remoteLayers.FirstOrDefault(x => defaultLayerSelector(x));
        var hasBothDefaultLayers = localDefaultLayer != null && remoteDefaultLayer != null;
        // If either side has no default layer, the remote layers are returned unchanged.
        if (!hasBothDefaultLayers)
        {
            return remoteLayers;
        }

        // Annotations in the remote default layer that are missing locally are merged into the
        // local default layer by id. The remote default layer is then dropped, so the local
        // instance stays.
        var missingAnnotations = remoteDefaultLayer.Annotations
            .Where(ra => localDefaultLayer.Annotations.All(la => la.Id != ra.Id))
            .ToArray();
        foreach (var annotation in missingAnnotations)
        {
            ((Collection<AnnotationViewModel>)localDefaultLayer.Annotations).Add(annotation);
        }

        return remoteLayers.Where(v => !defaultLayerSelector(v)).ToArray();
    }

    public LayerViewModel SelectedLayer
    {
        get
        {
            // Reading this property has a side effect: the annotation filter may be unselected.
            UnselectAnnotationFilterIfNeeded(true);
            var selectedLayer = AllLayers.FirstOrDefault(x => x.IsSelected);
            if (selectedLayer != null)
            {
                return selectedLayer;
            }

            var privateDefaultLayerViewModel = GetPrivateDefault();
            var publicDefaultLayerViewModel = GetPublicDefault();

            // With nothing selected, the public default layer is used only when the project allows
            // it, the account makes new markups public, and the user may change visibility.
            // Otherwise the private default layer is used.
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

    public IObservable<AnnotationLayerMove[]> ObserveLayerMovesSaved() => _layerMovesSavedSubject;

    private WeakReference<DocumentViewerViewModel>? WeakDocumentViewerViewModel { get; set; }
    private DocumentViewerViewModel DocumentViewerViewModel
    {
        get
        {
            if (WeakDocumentViewerViewModel is null)
            {
                return null;
            }

            // This returns null once the viewer has been collected or if it was never set, so
            // callers must allow for null.
            return WeakDocumentViewerViewModel.TryGetTarget(out var DocumentViewerViewModel) ? DocumentViewerViewModel : null;
        }
    }

    #endregion
}
