/*
 * Handles navigation and view state for the document viewer: moving between pages and between the
 * documents of a context list, resetting per-document state, loading tiles, prefetching
 * neighbouring thumbnails, loading hyperlinks, and the annotation clipboard and popover commands.
 * Page and document commands end up in MoveToPage or MoveToDocument, which call LoadDocument.
 * CanMoveToPage and CanMoveToDocument check bounds for the commands, the Can* properties and the
 * prefetch, and both refuse every target while MeasureState is true. The CurrentPage,
 * ContextDocumentIndex and DocumentItemViewModel setters raise change notifications for the
 * properties derived from them. InitHyperlinks fills the hyperlink collections while holding Lock,
 * and it adds to PotentialHyperlinkViewModels on the main thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Data;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Azure;
using Azure.Core;
using Azure.Core.Pipeline;
using IdentityModel.OidcClient;
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using Sentry;
using System.Net.Http;
using Microsoft.Maui.Essentials;
using System.Threading.Channels;
using System.Linq.Expressions;
using Models.Navigation;
using MvvmCross.Plugin.Messenger;
using MathNet.Numerics.Distributions;
using MvvmCross;
using Newtonsoft.Json.Linq;
using LannoDor.Client;
using LannoDor.Client.Entities;
using LannoDor.Core.Comparers;
using LannoDor.Core.Entities;
using LannoDor.Core.Extensions;
using LannoDor.Core.Helpers;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Messages;
using LannoDor.Core.Services;
using LannoDor.Core.Services.Entities;
using LannoDor.Core.ViewModels.Annotations;
using LannoDor.Core.ViewModels.Browse;
using LannoDor.Core.ViewModels.Viewer.Popovers;
using LannoDor.Database;
using LannoDor.Logging;
using LannoDor.Settings;

namespace LannoDor.Core.ViewModels.Viewer
{
    public partial class DocumentViewerViewModel
        : BaseViewerViewModel, IPreventCloseAllPopups, ICurrentDocumentProvider,
            IMvxViewModel<DocumentViewerNavModel>, IMvxViewModel, IDocumentRevisionViewModel
    {
        /// <summary>
        /// Takes the id of the document about to be shown. The annotation history and the session
        /// are dropped only when a different document is loaded now, so a call with the current id
        /// keeps both. Every step after that block runs on each call.
        /// </summary>
        private async Task ResetContextForDocument(Guid documentId)
        {
            if (Document is not null && Document.Id != documentId)
            {
                _annotationHistory.Clear();
                await _sessionService.CloseSession(Document.Id);
            }

            // Every open popup is told to close through the messenger before the layers and
            // collections are cleared, with this view model as the sender.
            _messenger.Publish(new CloseAllPopups(this));
            ShowToast = false;
            ShowHyperlinksLayer = false;
            ShowAnnotationsLayer = false;
            HyperlinkViewModels.Clear();
            PotentialHyperlinkViewModels.Clear();
            AnnotationViewModels.Clear();
            // Unselects and unfocuses annotations so no selection carries into the next view; the
            // measure clipboard is cleared for the incoming documentId, not for the previous
            // document.
            _annotationService.UnselectAnnotations(_annotationService.TouchableAnnotations);
            _annotationService.FocusedAnnotation = null;
            _annotationService.ClearMeasuresFromClipboard(documentId);
            // Cleared here so no tiles are shown until LoadTiles assigns a new collection.
            Tiles = null;
            // Multi-selection is left by switching back to Edition mode.
            if (_annotationService.Mode == EditionMode.MultipleSelection)
            {
                _annotationService.DisableMultiSelect(EditionMode.Edition);
            }

            if (_annotationService.Mode == EditionMode.ChangingAnnotationLayer
                || _annotationService.Mode == EditionMode.ChangingAnnotationPublicLayer)
            {
                // Not awaited, so the reset goes on without waiting for the layer-change mode to
                // end.
                DisableAnnotationChangeLayerMode(false).FireAndForget();
            }

            if (InCreateSmartLinkMode)
            {
                DisableCreateSmartLinkMode(false);
            }

            if (HyperlinkState)
            {
                DisableCreateHyperlinkMode(false);
            }

            // Reset last; while it is true, CanMoveToPage and CanMoveToDocument return false, so
            // this turns page and document navigation back on.
            MeasureState = false;
        }

        /// <summary>
        /// Fetches the tiles for CurrentPage on the thread pool. Cancellation is checked only after
        /// the fetch, so a cancelled load never assigns Tiles and instead throws
        /// OperationCanceledException to the awaiting caller.
        /// </summary>
        private async Task LoadTiles(CancellationToken token)
        {
            await Task.Run(async () =>
            {
                var tiles = await GetTileDefinitionCollections();
                token.ThrowIfCancellationRequested();
                Tiles = tiles;
            });
        }

        public bool ResetZoomScale => true;

        public ObservableList<HyperlinkViewModel> HyperlinkViewModels
        {
            get => _hyperlinkViewModels;
            set => SetProperty(ref _hyperlinkViewModels, value);
        }

        public ObservableList<HyperlinkViewModel> PotentialHyperlinkViewModels
        {
            get => _potentialHyperlinkViewModels;
            set => SetProperty(ref _potentialHyperlinkViewModels, value);
        }

        /// <summary>
        /// Builds the thumbnail URL for the page from the item view model and returns the string
        /// the cache service gives back for it; size defaults to 0.
        /// </summary>
        private async Task<string> GetPageThumbnail(DocumentItemViewModel documentItemViewModel, int page, int size = 0)
        {
            var thumbnailUrl = documentItemViewModel.GetThumbnailUrl(page, size);
            return await _documentCacheService.GetOrDownloadTile(new Uri(thumbnailUrl));
        }

        /// <summary>
        /// Starts up to four downloads at once: the pages before and after CurrentPage, and the
        /// first page of the context documents before and after ContextDocumentIndex. Each one is
        /// first checked with CanMoveTo*. Example: on page 1 of 3 with index 0 of two context
        /// documents, only page 2 and document 1 are fetched. While measuring, nothing is fetched.
        /// </summary>
        private async Task PreFetchThumbnails()
        {
            var taskList = new List<Task>();
            if (CanMoveToPage(CurrentPage - 1))
            {
                taskList.Add(GetPageThumbnail(DocumentItemViewModel, CurrentPage - 1, 0));
            }
            if (CanMoveToPage(CurrentPage + 1))
            {
                taskList.Add(GetPageThumbnail(DocumentItemViewModel, CurrentPage + 1, 0));
            }

            if (CanMoveToDocument(ContextDocumentIndex - 1))
            {
                taskList.Add(GetContextDocumentFirstPageThumbnail(ContextDocumentIndex - 1));
            }

            if (CanMoveToDocument(ContextDocumentIndex + 1))
            {
                taskList.Add(GetContextDocumentFirstPageThumbnail(ContextDocumentIndex + 1));
            }

            // Completes when all requests have finished; a failure in any of them surfaces here
            // after the rest are done.
            await Task.WhenAll(taskList);
        }


        /// <summary>
        /// Resolves the document at that context index, then its project storage info, to build an
        /// item view model, and fetches the first-page thumbnail only when the document is not
        /// fully downloaded.
        /// </summary>
        private async Task GetContextDocumentFirstPageThumbnail(int documentIndex)
        {
            Document document = await _documentService.GetDocument(_contextDocumentIds.ElementAt(documentIndex));
            StorageInfo storageInfo =
                await _projectService.GetStorageInfo(document.ProjectId);
            DocumentItemViewModel documentItemViewModel = Browse.DocumentItemViewModel.Create(document,
                storageInfo);
            var downloadedItem = await _documentDownloadService.GetDownloadItem(document.Id);
            // The property pattern also treats a null download item as not downloaded.
            var isDownloaded = downloadedItem is { AllDocumentsAreDownloaded: true };
            if (!isDownloaded)
            {
                await GetPageThumbnail(documentItemViewModel, 1, 0);
            }
        }

        public override void ConnectivityChanged(object sender, bool isConnected)
        {
            base.ConnectivityChanged(sender, isConnected);
            // The offline banner appears only for a document that is not downloaded once
            // connectivity drops, and it is hidden again on reconnect.
            ShouldDisplayOfflineMessage = !IsDownloaded && !isConnected;
        }

        /// <summary>
        /// Created on first access and cached in the field, like most commands here.
        /// </summary>
        public ICommand HideOfflineMessage =>
            _hideOfflineMessage
            ?? (_hideOfflineMessage = new MvxCommand(() => ShouldDisplayOfflineMessage = false));

        public bool ShouldDisplayOfflineMessage
        {
            get => _shouldDisplayOfflineMessage;
            set => SetProperty(ref _shouldDisplayOfflineMessage, value);
        }

        public ICommand ShowSyncStatus =>
            _showSyncStatus
            ?? (_showSyncStatus = new MvxCommand<object>(originatingView =>
            {
                ShowPopoverViewModel<SyncStatusPopupViewModel>(originatingView);
            }));

        /// <summary>
        /// Can run only while Document is non-null. The ids go to the popover as strings, and the
        /// folder and revision ids become null when absent.
        /// </summary>
        public ICommand ShowIssuesPhotoMenu =>
            _showIssuesPhotoMenu
            ?? (_showIssuesPhotoMenu = new MvxCommand<object>(
                originatingView
                    =>
                {
                    var document = Document;
                    ShowPopoverViewModel<IssuesPhotoMenuViewModel>(
                        originatingView, new
                        {
                            projectId = document.ProjectId.ToString(),
                            folderId = document.ParentFolderId?.ToString(),
                            documentId = document.Id.ToString(),
                            documentName = document.Name,
                            documentRevisionOf = document.RevisionOf?.ToString()
                        }
                    );
                }, _ => Document != null));

        public bool IsDownloaded
        {
            get => _isDownloaded;
            set => SetProperty(ref _isDownloaded, value);
        }

        /// <summary>
        /// Re-queries the commands whose CanExecute depends on layer readiness, such as
        /// ShowPopoverFilter, and refreshes the hidden-layer count.
        /// </summary>
        public override bool LayersReady
        {
            get => base.LayersReady;
            set
            {
                base.LayersReady = value;
                ShowPopoverFilter.RaiseCanExecuteChanged();
                ToggleMeasure.RaiseCanExecuteChanged();
                ToggleCountView.RaiseCanExecuteChanged();
                ToggleManageLayers.RaiseCanExecuteChanged();
                RaisePropertyChanged(nameof(NbHiddenLayers));
            }
        }

        /// <summary>
        /// Chosen in order: when downloaded, the archived thumbnail file for the current page, e.g.
        /// page 3 gives "page_003_thumbnail.png" through the 000 format; otherwise the stored URL
        /// when past page 1 or when it is not blank; otherwise the document thumbnail, or the
        /// fallback when there is none.
        /// </summary>
        public string ImageUrl
        {
            get
            {
                if (IsDownloaded)
                {
                    return _documentDownloadService.GetFilePathFromArchive(
                        DocumentItemViewModel.Document.Id, $"page_{CurrentPage:000}_thumbnail.png");
                }

                if (CurrentPage > 1 || !(string.IsNullOrWhiteSpace(_imageUrl)))
                {
                    return _imageUrl;
                }

                return DocumentItemViewModel?.ThumbnailUrl ?? _fallbackImageUrl;
            }
            set
            {
                // SetProperty returns false when the value is unchanged; a repeated null still
                // raises ImageUrl so bindings read the getter again, which can then return the
                // thumbnail or the fallback.
                if (!SetProperty(ref _imageUrl, value) && value == null)
                {
                    RaisePropertyChanged(nameof(ImageUrl));
                }
            }
        }

        public TileCollection Tiles
        {
            get => _tiles;
            set => SetProperty(ref _tiles, value);
        }

        public bool DocumentNavigationVisible
        {
            // Navigation is hidden while measuring whatever the stored flag holds, and the setter
            // forces false on the Watch form factor.
            get => _documentNavigationVisible && !MeasureState;
            set
            {
                SetProperty(ref _documentNavigationVisible, DeviceInfo.FormFactor != FormFactor.Watch && value);
                // The top indicator depends on this flag, so it is refreshed on every assignment.
                RaisePropertyChanged(() => ShouldShowTopPageIndicator);
            }
        }

        /// <summary>
        /// Shown only when the navigation bar is hidden, the document has more than one page, and
        /// neither measure nor count mode is on. With no document the page count falls back to 1,
        /// so the indicator stays hidden.
        /// </summary>
        public bool ShouldShowTopPageIndicator =>
            DocumentNavigationVisible == false && CurrentDocumentPageCount > 1 && MeasureState == false &&
            IsCountMode == false;

        public int CurrentPage
        {
            get => _currentPage;
            set
            {
                // The dependent notifications below are raised even when SetProperty finds the
                // value unchanged.
                SetProperty(ref _currentPage, value);
                RaisePropertyChanged(() => CurrentPageString);
                RaisePropertyChanged(() => CurrentPageStringForNavigator);
                RaisePropertyChanged(() => CanMoveToPreviousPage);
                RaisePropertyChanged(() => CanMoveToNextPage);
            }
        }

        public int ContextDocumentIndex
        {
            get => _contextDocumentIndex;
            set
            {
                // The document navigation flags read this index through CanMoveToDocument, so they
                // are refreshed with it.
                SetProperty(ref _contextDocumentIndex, value);
                RaisePropertyChanged(() => CanMoveToPreviousPage);
                RaisePropertyChanged(() => CanMoveToNextPage);
                RaisePropertyChanged(() => CanMoveToPreviousDocument);
                RaisePropertyChanged(() => CanMoveToNextDocument);
            }
        }

        /// <summary>
        /// Both format strings get the current page and then the page count.
        /// </summary>
        public string CurrentPageString => string.Format(Localize("documentinfo_current_page_format"), CurrentPage,
            CurrentDocumentPageCount);

        public string CurrentPageStringForNavigator =>
            string.Format(Localize("documentnavigation_pageindicator"), CurrentPage, CurrentDocumentPageCount);

        public int Rotation
        {
            get => _rotation;
            set => SetProperty(ref _rotation, value);
        }

        public override DocumentItemViewModel DocumentItemViewModel
        {
            get => base.DocumentItemViewModel;
            set
            {
                // The page count comes from the item's document, so the page strings and the
                // indicator are refreshed along with the annotation tool commands.
                base.DocumentItemViewModel = value;
                RaiseAnnotationToolsCanExecuteChanged();
                RaisePropertyChanged(() => CurrentPageString);
                RaisePropertyChanged(() => CurrentPageStringForNavigator);
                RaisePropertyChanged(() => ShouldShowTopPageIndicator);
            }
        }

        public bool ShowHyperlinksLayer
        {
            get => _showHyperlinksLayer;
            set => SetProperty(ref _showHyperlinksLayer, value);
        }

        public bool ShowAnnotationsLayer
        {
            get => _showAnnotationsLayer;
            set => SetProperty(ref _showAnnotationsLayer, value);
        }

        public bool IsDocumentInfoShown { get; set; }

        /// <summary>
        /// Returns early with no document or while the flag is set. The flag is set before the
        /// popover opens, which blocks a second info popover. Unlike the other commands, this one
        /// is created anew on each get.
        /// </summary>
        public ICommand ShowDocumentInfo => new MvxCommand<object>((originatingView) =>
        {
            if (DocumentItemViewModel?.Document is null || IsDocumentInfoShown)
            {
                return;
            }

            IsDocumentInfoShown = true;
            var parameter = new
            {
                document = DocumentItemViewModel.Document.Serialize(),
                page = CurrentPage,
            };
            ShowPopoverViewModel<DocumentInfoViewModel>(originatingView, parameter);
        });

        public bool IsRevisionsShown { get; set; }

        /// <summary>
        /// CanExecute follows CanShowRevisions, whose setter raises CanExecuteChanged. The popover
        /// gets the serialized document and the project timezone.
        /// </summary>
        public IMvxCommand ShowRevisions =>
            _showRevisions
            ?? (_showRevisions =
                new MvxCommand<object>(
                    originatingView =>
                    {
                        if (DocumentItemViewModel?.Document == null || IsRevisionsShown)
                        {
                            return;
                        }

                        IsRevisionsShown = true;
                        var parameter = new
                        {
                            document = DocumentItemViewModel.Document.Serialize(),
                            timezone = _project.Timezone.Serialize()
                        };
                        ShowPopoverViewModel<DocumentRevisionsViewModel>(originatingView, parameter);
                    }, obj => CanShowRevisions));

        public bool CanShowRevisions
        {
            get => _canShowRevisions;
            set
            {
                SetProperty(ref _canShowRevisions, value);
                ShowRevisions.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Concurrent executions are off, so a second prompt cannot open while one is pending.
        /// </summary>
        public ICommand ShowPagePrompt =>
            _showPagePrompt ??= new MvxAsyncCommand(
                async () =>
                {
                    await ShowPagePromptTask();
                }, allowConcurrentExecutions: false);

        /// <summary>
        /// A null answer means the prompt was cancelled. Text that is not a number, or a page
        /// CanMoveToPage rejects, shows an error with the page count and prompts again, until a
        /// valid page is entered or the prompt is cancelled. Example: in a 5-page document,
        /// entering "7" shows the error with 5 and asks again. While measuring, every number is
        /// refused.
        /// </summary>
        private async Task ShowPagePromptTask()
        {
            var pageEntered = await _asyncAlert.Prompt(Localize("document_access_page_title"), null, Localize("ok"),
                Localize("cancel"), Localize("document_access_page_placeholder"));

            if (pageEntered == null)
            {
                return;
            }

            if (int.TryParse(pageEntered, out var page))
            {
                if (CanMoveToPage(page))
                {
                    // Valid pages go through the same path as the next and previous page commands.
                    SetNextSearchResultOrPage(page);
                    return;
                }
            }

            await _asyncAlert.ShowSystem
            (
                Localize("document_access_page_error_title"),
                string.Format(Localize("document_access_page_error"), CurrentDocumentPageCount),
                Localize("ok")
            );
            await ShowPagePromptTask();
        }

        private Task<TileCollection> GetTileDefinitionCollections()
        {
            // Tiles are always computed for the page that is current at call time.
            return TileHelpers.GetTiles(DocumentItemViewModel, _projectService, CurrentPage);
        }

        #region Annotation tools

        /// <summary>
        /// With multi-select on, the whole selection is cut, which takes precedence over the
        /// focused annotation; with neither, nothing happens.
        /// </summary>
        public ICommand CutCommand => _cutCommand ??= new MvxCommand(
            () =>
            {
                if (MultiSelectState)
                {
                    _annotationService.SetCutAnnotation(_annotationService.SelectedAnnotations);
                    return;
                }

                if (_annotationService.FocusedAnnotation != null)
                {
                    _annotationService.SetCutAnnotation(_annotationService.FocusedAnnotation);
                    return;
                }
            });

        public ICommand CopyCommand => _copyCommand ??= new MvxCommand(
            () =>
            {
                // Always copies SelectedAnnotations, in single or multi-select mode.
                _annotationService.SetCopiedAnnotation(_annotationService.SelectedAnnotations);
            });

        public ICommand PasteCommand => _pasteCommand ??= new MvxAsyncCommand(
            async () =>
            {
                // Pasting needs a loaded item and ready layers, and concurrent executions are off
                // so pastes are not interleaved.
                if (DocumentItemViewModel == null || !LayersReady)
                {
                    return;
                }

                await _annotationService.PasteAnnotationFromKeyboard(DocumentItemViewModel.Document.Id);
            }, allowConcurrentExecutions: false);

        public ICommand DeleteCommand => _deleteCommand ??= new MvxCommand(
            () =>
            {
                if (DocumentItemViewModel == null)
                {
                    return;
                }

                // Deletes only in Edition mode; in any other mode the command does nothing.
                if (_annotationService.Mode == EditionMode.Edition)
                {
                    _annotationService.RemoveSelectedNonTemporaryAnnotations();
                    return;
                }
            });

        public ICommand SelectAllCommand => _selectAllCommand ??= new MvxCommand(
            () =>
            {
                // Refused while measuring; multi-select is turned on first so that select-all
                // applies to a multi-selection.
                if (DocumentItemViewModel == null || MeasureState)
                {
                    return;
                }

                if (!MultiSelectState)
                {
                    _annotationService.EnableMultiSelect();
                }

                _annotationService.SelectAllAnnotations();
            });

        public ICommand DiscardMultiSelectCommand => _discardMultiSelectCommand ??= new MvxCommand(
            () =>
            {
                if (DocumentItemViewModel == null)
                {
                    return;
                }

                // Only leaves multi-select when it is active, returning to Edition mode.
                if (_annotationService.Multiselect)
                {
                    _annotationService.DisableMultiSelect(EditionMode.Edition);
                }
            });

        #endregion

        #region Navigation

        public ICommand NextDocumentCommand => _nextDocumentCommand ??= new MvxCommand(
            () =>
            {
                // The change message is published before the move is attempted, so it is sent even
                // when there is no next document.
                _messenger.Publish(new DocumentChangedMessage(this));
                MoveToDocument.ExecuteIfPossible(ContextDocumentIndex + 1);
            });

        public ICommand PreviousDocumentCommand => _previousDocumentCommand ??= new MvxCommand(
            () =>
            {
                _messenger.Publish(new DocumentChangedMessage(this));
                MoveToDocument.ExecuteIfPossible(ContextDocumentIndex - 1);
            });

        public ICommand NextPageCommand => _nextPageCommand ??= new MvxCommand(
            () =>
            {
                var nextPage = CurrentPage + 1;
                // Page steps go through SetNextSearchResultOrPage, like the page prompt.
                SetNextSearchResultOrPage(nextPage);
            });

        public ICommand PreviousPageCommand => _previousPageCommand ??= new MvxCommand(
            () =>
            {
                var nextPage = CurrentPage - 1;
                SetNextSearchResultOrPage(nextPage);
            });

        public IMvxAsyncCommand<int> MoveToPage => _moveToPage ??= new MvxAsyncCommand<int>(
            async (int page) =>
            {
                // Reloads the current document at the given page with isFirstLaunch false;
                // CanMoveToPage is the CanExecute predicate and concurrent runs are allowed.
                await LoadDocument(Document.Id, page, isFirstLaunch: false).Safe();
            },
            CanMoveToPage,
            allowConcurrentExecutions: true);

        public ICommand MoveToDocument => _moveToDocument ??= new MvxAsyncCommand<int>(
            async (int documentIndex) =>
            {
                // Maps the zero-based context index to a document id; CanMoveToDocument has
                // already checked the bounds as the CanExecute predicate.
                Guid documentId = _contextDocumentIds
                    .ElementAt(documentIndex);

                await LoadDocument(documentId).Safe();
            },
            CanMoveToDocument,
            allowConcurrentExecutions: true
        );

        public bool CanMoveToPreviousDocument => CanMoveToDocument(ContextDocumentIndex - 1);

        public bool CanMoveToNextDocument => CanMoveToDocument(ContextDocumentIndex + 1);


        public bool CanMoveToPreviousPage => CanMoveToPage(CurrentPage - 1);

        public bool CanMoveToNextPage => CanMoveToPage(CurrentPage + 1);

        /// <summary>
        /// Pages are 1-based: with 4 pages, 1 to 4 pass while 0 and 5 fail, and every page fails
        /// while measuring.
        /// </summary>
        private bool CanMoveToPage(int pageNumber)
        {
            return pageNumber > 0 && pageNumber <= CurrentDocumentPageCount && MeasureState == false;
        }

        /// <summary>
        /// Falls back to 1 when there is no item or document, so only page 1 counts as valid then.
        /// </summary>
        private int CurrentDocumentPageCount => DocumentItemViewModel?.Document?.PageCount ?? 1;

        /// <summary>
        /// Context indexes are zero-based, from 0 to Count - 1.
        /// </summary>
        private bool CanMoveToDocument(int documentIndex)
        {
            return documentIndex >= 0 && documentIndex < _contextDocumentIds.Count && MeasureState == false;
        }

        #endregion Navigation

        /// <summary>
        /// Fetches hyperlink view models before taking the lock and returns early when there are
        /// none, which leaves the layer hidden. Navigable links are added first and the rest after
        /// them. The non-navigable ones, sorted by RawText, also go into the potential list on the
        /// main thread. The layer is shown only when nothing was cancelled.
        /// </summary>
        private async Task InitHyperlinks(CancellationToken token)
        {
            var hyperlinksViewModels = await GetHyperlinksVM(token);
            if (hyperlinksViewModels.None())
            {
                return;
            }

            var lockAquired = false;
            try
            {
                // WaitAsync returns false on timeout; the flag makes sure the finally block
                // releases only a lock that was actually taken.
                lockAquired = await Lock.WaitAsync(Constants.DocumentViewer.InitHyperlinksLockTimeout);

                var validLinks = hyperlinksViewModels
                                 .Where((x) => x.Hyperlink.CanNavigate)
                                 .ToArray();
                token.ThrowIfCancellationRequested();

                HyperlinkViewModels.AddRange(validLinks);
                token.ThrowIfCancellationRequested();

                var invalidLinks = hyperlinksViewModels
                                   .Where(x => !x.Hyperlink.CanNavigate)
                                   .ToArray();
                token.ThrowIfCancellationRequested();

                HyperlinkViewModels.AddRange(invalidLinks);
                token.ThrowIfCancellationRequested();

                var potentialHyperlinks = invalidLinks
                                          .OrderBy(x => x.Hyperlink.RawText)
                                          .ToArray();
                token.ThrowIfCancellationRequested();

                // PotentialHyperlinkViewModels is changed only on the main thread, here and in the
                // cancel cleanup below.
                await Dispatcher.ExecuteOnMainThreadAsync(() =>
                    {
                        try
                        {
                            // A cancellation inside the dispatched action is swallowed there; the
                            // check after the await throws again, so the outer catch still clears
                            // both collections.
                            token.ThrowIfCancellationRequested();
                            PotentialHyperlinkViewModels.AddRange(potentialHyperlinks);
                        }
                        catch (OperationCanceledException)
                        {
                            // Ignore; cleanup of PotentialHyperlinkViewModels handled by outer catch
                        }
                        catch (Exception ex)
                        {
                            ex.LogException();
                        }
                    }
                );
                token.ThrowIfCancellationRequested();

                ShowHyperlinksLayer = true;
            }
            catch (OperationCanceledException)
            {
                // On cancellation both hyperlink collections are emptied completely, including any
                // items already in them.
                HyperlinkViewModels.Clear();
                await Dispatcher.ExecuteOnMainThreadAsync(() => { PotentialHyperlinkViewModels.Clear(); });
            }
            finally
            {
                if (lockAquired)
                {
                    Lock.Release();
                }
            }
        }

        /// <summary>
        /// Builds view models from the smart links of the current item's document, with false as
        /// the last argument. It returns an empty array when cancelled after the fetch, and
        /// InitHyperlinks treats that as no hyperlinks.
        /// </summary>
        private async Task<HyperlinkViewModel[]> GetHyperlinksVM(CancellationToken token)
        {
            var hyperlinks = await _smartlinkService.GetSmartlinks(_documentItemViewModel.Document, token);
            if (token.IsCancellationRequested)
            {
                return new HyperlinkViewModel[0];
            }

            return hyperlinks
                   .Select(x => new HyperlinkViewModel(x, this, false))
                   .ToArray();
        }

        private async Task InitLayers(Document document, int page, bool isFirstLaunch, bool skipSync,
            CancellationToken token)
        {
            // Binds the document and page to the annotation service, then throws if cancellation
            // was requested during binding.
            await _annotationService.BindDocument(document, page, this, token, isFirstLaunch, skipSync);
            token.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// False when no project is loaded.
        /// </summary>
        public bool CanEditSmartLinks => _project?.ProjectRole.CanEditSmartLinks() ?? false;

        public IMvxCommand ShowPopoverFilter =>
            _showPopoverFilter
            ?? (_showPopoverFilter =
                new MvxCommand<object>(
                    originatingView =>
                    {
                        // The flag blocks a second filter popover, and the command is enabled only
                        // while the annotation tools are enabled and the layers are ready.
                        if (IsFilterPopupVisible)
                        {
                            return;
                        }

                        IsFilterPopupVisible = true;
                        var parameters = new
                        {
                            projectId = _context.ProjectId,
                        };
                        ShowPopoverViewModel<DocumentViewerFilterViewModel>(originatingView, parameters);
                    },
                    _ => IsAnnotationToolsEnabled && LayersReady));
    }
}
