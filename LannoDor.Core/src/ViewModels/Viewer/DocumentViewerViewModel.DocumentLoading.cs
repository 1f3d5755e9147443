/*
 * Loads one page of a document into the viewer. It sizes the canvas, resolves storage, project and
 * download data, and checks online for a newer revision; if it finds one, it swaps to it and
 * reloads instead. Otherwise it applies calibration, the page image, recents, tiles, search and
 * hyperlinks. InnerLoadDocument checks the cancellation token between awaited stages so a
 * superseded load stops early, and it starts several tasks with FireAndForget without awaiting
 * them. The _project field persists across loads and is refetched only when the document belongs
 * to another project. The two menu methods post modal navigation onto the main thread.
 */
#region using

using Diacritics.Extensions;
using MvvmCross.ViewModels;
using Sentry;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.Annotations;
using LannoDor.Client.Entities.Stats;
using LannoDor.Core.Entities;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Models.Navigation;
using LannoDor.Core.ViewModels.Browse;
using static LannoDor.Core.ViewModels.Editor.Ratios;
using LannoDor.Core.ViewModels.IssueTracking;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;


using ElementType = LannoDor.Client.Entities.Stats.ElementType;
using LogLevel = LannoDor.Logging.LogLevel;

#endregion

namespace LannoDor.Core.ViewModels.Viewer;

public partial class DocumentViewerViewModel : BaseViewerViewModel, IPreventCloseAllPopups, ICurrentDocumentProvider, IMvxViewModel<global::Models.Navigation.DocumentViewerNavModel>, IDocumentRevisionViewModel
{
    #region Public Methods

    public async Task InnerLoadDocument(Document document, int page, CancellationToken token, bool isFirstLaunch = false, bool resetImageUrl = true, bool shouldResetZoomScale = true, bool skipUpdateSurroundings = false)
    {
        token.ThrowIfCancellationRequested();

        var documentSize = document.GetDocumentSizeForPage(page);
        // Evaluated before DocumentItemViewModel is replaced below, so it compares the item from
        // the previous load.
        var isNewDocument = DocumentItemViewModel?.Document?.Id != Document?.Id;
        // Compares the current size against the new page size before Height and Width are
        // overwritten; e.g. 1000x800 against 1200x800 counts as changed.
        var hasSizeChanged = Math.Abs(Height - documentSize.Height) > double.Epsilon || Math.Abs(Width - documentSize.Width) > double.Epsilon;

        Height = (int)documentSize.Height;
        Width = (int)documentSize.Width;
        Rotation = document.Rotation;

        // Zoom is reset when the size changed or when the caller asks for it.
        if (hasSizeChanged || shouldResetZoomScale)
            await RaisePropertyChanged(() => ResetZoomScale);

        ShowAnnotationsLayer = true;

        var storageInfo = await _projectService.GetStorageInfo(document.ProjectId);
        DocumentItemViewModel = DocumentItemViewModel.Create(document, storageInfo);

        var downloadedItem = await _documentDownloadService.GetDownloadItem(document.Id);

        // do not request project if our project matches project from document
        if (_project?.Id != document.ProjectId)
        {
            _project = await _projectService.GetSimpleProject(document.ProjectId); // we need this for loading users, we use simple here to avoid any unnecessary requests
            CanShowRevisions = _project.ProjectRole.CanSeeAllRevisions();
            // The last argument comes from the download item and is false when no download item
            // exists.
            var users = await _projectService.GetUsers(_project.Id, false, true, downloadedItem?.AllDocumentsAreDownloaded ?? false);
            UsersInProject = users.ToList();
            await RaisePropertyChanged(nameof(CanEditSmartLinks));
        }

        // Session creation and the agent availability check run in the background and do not delay
        // the load.
        _sessionService.CreateSession(document.Id, _project.Id, ElementType.Document).FireAndForget();
        CheckStackAgentAvailability(_project.Id, _project.OrganizationId.GetValueOrDefault()).FireAndForget();

        if (!skipUpdateSurroundings)
            await UpdateSurroundingDocumentsIfNeeded(document);

        token.ThrowIfCancellationRequested();

        // Layer setup is not awaited but receives the token, so it can observe cancellation on its
        // own.
        InitLayers(document, page, isFirstLaunch, downloadedItem?.AllDocumentsAreDownloaded ?? false, token).FireAndForget();

        // The revision check runs only when connected and only for documents marked as the current
        // revision.
        if (_connectivityService.IsConnected && document.IsCurrentRevision)
        {
            token.ThrowIfCancellationRequested();

            var latestRevisionInfo = await _documentService.GetDocumentLatestRevisionInfo(document.Id);

            // A different document id for the latest revision means the requested document is not
            // the newest one.
            if (latestRevisionInfo != null && latestRevisionInfo.DocumentId != document.Id)
            {
                var projectSync = await _projectSyncService.GetProjectSync(_project.Id, ProjectSyncType.Structure);
                // Reports the mismatch, with project, document and sync details, before attempting
                // the swap.
                SentrySdk.CaptureMessage("NotOpeningLatestRevision", scope => scope.Contexts["Document"] = new
                {
                    projectId = _project.Id,
                    projectName = _project.Name,
                    clientSideDocumentName = document.Name,
                    clientSideDocumentId = document.Id,
                    latestRevisionDocumentName = document.RevisionName,
                    clientSideDocumentVersionDate = document.VersionDate,
                    latestRevisionDocumentId = latestRevisionInfo.DocumentId,
                    latestRevisionDocumentRevisionName = latestRevisionInfo.DocumentRevisionName,
                    latestRevisionDocumentVersionDate = latestRevisionInfo.VersionDate,
                    projectSyncState = _projectSyncState.ToString(),
                    projectSync.LastSuccessfullSync,
                });
                // If the swap yields no document, loading continues with the originally requested
                // document.
                var latestRevisionDocument = await _documentService.SwapToLatestDocument(latestRevisionInfo.DocumentId, document.Id);

                if (latestRevisionDocument != null)
                {
                    Logger.Log(LogLevel.Warn, $"Reloading Document {document.Name} to newest revision; Requested : {document.RevisionName}; Displaying {latestRevisionDocument.RevisionName}");

                    // Loads the newer revision through the full load path, then refreshes the
                    // browse context. The return stops the rest of this method from running for
                    // the stale document.
                    await LoadDocument(latestRevisionDocument.Id);
                    await _projectBrowseService.ReloadCurrentContext();
                    return;
                }
            }
        }

        token.ThrowIfCancellationRequested();

        // Calibration and measure units are applied only after the revision check, so they come
        // from the document actually shown.
        var ratioModel = RatioModel.FromCalibrationRatioAndUnitType(document.CalibrationRatio, document.CalibrationUnitType);
        SetSelectedRatio(ratioModel, false, false);
        ChangeDisplayMode(document.MeasureUnitType, false);

        CurrentPage = page;

        // With resetImageUrl false, the previous image and download flag stay in place until
        // replaced.
        if (resetImageUrl)
        {
            IsDownloaded = false;
            ImageUrl = null;
        }

        token.ThrowIfCancellationRequested();

        // When everything is downloaded, ImageUrl is not assigned; the change notification makes
        // bindings read it again.
        if (downloadedItem != null && downloadedItem.AllDocumentsAreDownloaded)
        {
            DocumentItemViewModel.IsOffline = true;
            ShouldDisplayOfflineMessage = false;
            IsDownloaded = true;

            await RaisePropertyChanged(() => ImageUrl);
        }
        else
        {
            IsDownloaded = false;
            ShouldDisplayOfflineMessage = !IsConnected;

            var imageUrl = await GetPageThumbnail(DocumentItemViewModel, CurrentPage);

            token.ThrowIfCancellationRequested();

            // A null thumbnail leaves ImageUrl unchanged, which is null if it was reset above.
            if (imageUrl != null)
                ImageUrl = imageUrl;
        }

        await RecentDocumentsViewModel.UpdateRecentlyViewed(document.ProjectId);
        await _documentService.AddToRecentlyViewed(DocumentItemViewModel.Document.Id, DocumentItemViewModel.Document.ProjectId);

        token.ThrowIfCancellationRequested();

        // Pending tile downloads are cancelled before LoadTiles starts new ones for this page.
        _documentCacheService.CancellingTileDownload();

        token.ThrowIfCancellationRequested();

        LoadTiles(token).FireAndForget();

        // The search query is refreshed only when switching documents, not on a page change within
        // one.
        if (isNewDocument)
            UpdateSearchQuery().FireAndForget();

        token.ThrowIfCancellationRequested();

        // Hyperlink setup is awaited through Safe with this message, unlike the tasks started with
        // FireAndForget.
        await InitHyperlinks(token).Safe("Unable to init hyperlinks");

        token.ThrowIfCancellationRequested();

        PreFetchThumbnails().FireAndForget();
    }

    public void OpenCustomMarkupMenu(Guid annotationId)
    {
        Dispatcher.ExecuteOnMainThreadAsync(() =>
        {
            // The annotation id and the current document id go under the keys the category picker
            // reads. DocumentItemViewModel must already be loaded.
            ShowModalViewModel<IssueSelectCategoryViewModel>(true, null, new { annotationId = annotationId.ToString(), documentId = DocumentItemViewModel.Document.Id });
        }).FireAndForget();
    }

    /// <summary>
    /// The navigation model goes to the smart link view model unchanged, and the modal is shown on
    /// the main thread.
    /// </summary>
    public void OpenSmartLinkMenu(WorkflowPinLinkNavModel navModel)
    {
        Dispatcher.ExecuteOnMainThreadAsync(() =>
        {
            ShowModalViewModel<WorkflowPinLinkViewModel>(true, null, navModel);
        }).FireAndForget();
    }

    #endregion
}
