/*
 * View model for a popover that turns an annotation into a hyperlink, aimed either at a page of a
 * document in the current project or at an external URL. Prepare reads the navigation parameters.
 * Initialize then subscribes to shared modal state, loads the contents of a folder or of the
 * project root, and builds the unfiltered list. Typing a query runs a cancellable search through
 * the search service. Search query, title, selected document and page are mirrored both ways with
 * ModalFolderNavigationService, so the popovers opened for subfolders see the same choices. Create
 * writes the choice into the annotation and closes; Cancel removes the annotation.
 */
using MvvmCross.Commands;
using MvvmCross.Plugin.Messenger;
using LannoDor.Client;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.Services;
using LannoDor.Core.Services.Entities;
using LannoDor.Core.Services.Modals;
using LannoDor.Core.ViewModels.Annotations;
using LannoDor.Core.ViewModels.Browse;
using System.Reactive.Disposables;
using System.Windows.Input;
using Document = LannoDor.Client.Entities.Document;
using Folder = LannoDor.Client.Entities.Folder;
using Project = LannoDor.Client.Entities.Project;
using HyperlinkInfoType = LannoDor.Client.Entities.Annotations.HyperlinkInfoType;

namespace LannoDor.Core.ViewModels.Viewer
{
    public class CreateHyperlinkViewModel : BaseViewModel
    {
        /// <summary>
        /// Used as this view model's Context and passed again when a subfolder opens another
        /// popover of the same type.
        /// </summary>
        public static string StaticContext = nameof(CreateHyperlinkViewModel);
        public override string Context => StaticContext;
        /// <summary>
        /// Holds the CancellationDisposable of the running search. Assigning a new one disposes the
        /// previous one, which cancels its token, so only the latest Filter call can publish
        /// results.
        /// </summary>
        private readonly SerialDisposable _searchDisposable = new SerialDisposable();

        private readonly IAnnotationService _annotationService;
        private readonly IFolderService _folderService;
        private readonly ProjectService _projectService;
        private readonly SearchService _searchService;
        private readonly ModalFolderNavigationService _modalFolderNavigationService;
        private readonly IAsyncAlert _asyncAlert;

        private MvxSubscriptionToken? _token;
        private Project? _project;

        private ObservableList<SelectableDownloadableItemViewModel> _items = new ObservableList<SelectableDownloadableItemViewModel>();
        private bool _initialized;
        private string? _searchQuery;
        private string? _hyperlinkTitle;
        private Document? _selectedDocument;
        private int _selectedPage;
        private string? _url;
        /// <summary>
        /// Snapshot of the browse list built in Initialize, reused whenever the query is blank so
        /// no new request is made.
        /// </summary>
        private SelectableDownloadableItemViewModel[]? _unfilteredList;

        public CreateHyperlinkViewModel(IAnnotationService annotationService, IFolderService folderService, ProjectService projectService, SearchService searchService, ModalFolderNavigationService modalFolderNavigationService, IAsyncAlert asyncAlert)
        {
            _annotationService = annotationService;
            _folderService = folderService;
            _projectService = projectService;
            _searchService = searchService;
            _modalFolderNavigationService = modalFolderNavigationService;
            _asyncAlert = asyncAlert;
        }

        /// <summary>
        /// Expects "document" as a serialized Document and "annotationId" as a Guid. A missing or
        /// unparsable "folderId" leaves FolderId null, which means the project root.
        /// </summary>
        public override void Prepare(global::Models.Navigation.LegacyNavigationModel parameter)
        {
            CurrentDocument = parameter.Get("document", (string d) => d.Deserialize<Document>());
            FolderId = parameter.Get("folderId", (string f) => f.SafeToNullableGuid());
            AnnotationId = parameter.Get("annotationId", (string a) => a.SafeToGuid());

            // An entry point resets the shared modal state. UpdateSelectedDocument(null) is called
            // directly because SetProperty skips the setter when SelectedDocument is already null,
            // so the service would keep a stale document.
            if (parameter.Get("isEntryPoint", (string isEntry) => isEntry.SafeToBool()))
            {
                SearchQuery = string.Empty;
                HyperlinkTitle = string.Empty;
                SelectedDocument = null;
                _modalFolderNavigationService.UpdateSelectedDocument(null);
                SelectedPage = 1;
            }
        }

        public override async Task Initialize()
        {
            await base.Initialize();

            // Each observer sets a property whose setter pushes the value back to the service.
            // SetProperty returns false for an unchanged value, which stops that round trip from
            // repeating.
            Observe(_modalFolderNavigationService.GetAndObserveSearchQuery(), searchQuery => SearchQuery = searchQuery);
            Observe(_modalFolderNavigationService.GetAndObserveHyperlinkTitle(), title => HyperlinkTitle = title);
            Observe(_modalFolderNavigationService.GetAndObserveSelectedDocument(), document => SelectedDocument = document);
            Observe(_modalFolderNavigationService.GetAndObserveSelectedPage(), page => SelectedPage = page);


            // A CloseAllPopups message closes this popover and drops the subscription.
            _token = _messenger.Subscribe<Messages.CloseAllPopups>((m) =>
            {
                ClosePopupAndUnsubscribe();
            });

            var documents = new List<Document>();
            var folders = new List<Folder>();

            // For a subfolder the content comes from that folder, and the project is fetched only
            // for the DocumentOrderPatterns that GetItems needs. At the root, the full project
            // supplies both the content and the patterns.
            if (FolderId.HasValue)
            {
                var folder = await _folderService.GetFolder(FolderId.Value, true);
                documents.AddRange(folder.Documents);
                folders.AddRange(folder.Folders);
                _project = await _projectService.GetSimpleProject(CurrentDocument!.ProjectId);
            }
            else
            {
                var project = await _projectService.GetProject(CurrentDocument!.ProjectId, true);
                documents.AddRange(project.Documents);
                folders.AddRange(project.Folders);
                _project = project;
            }
            // Filter returns early until this flag is set, so query changes from the observers
            // above do nothing until _project and the list are ready; the call below then applies
            // whatever query is current.
            _initialized = true;

            // Browse items are built without paths, unlike search results, which can come from
            // anywhere in the folder tree.
            var list = await GetItems(documents, folders, false);
            _unfilteredList = list.ToArray();

            Filter(SearchQuery).FireAndForget();
        }

        private void ClosePopupAndUnsubscribe()
        {
            _messenger.Unsubscribe<Messages.CloseAllPopups>(_token);
            Close(Context);
        }

        /// <summary>
        /// Puts folders first, sorted by their sortable business name, then documents sorted by the
        /// project's order patterns and name. This needs _project, so it must not run before
        /// Initialize has loaded it.
        /// </summary>
        private async Task<IEnumerable<SelectableDownloadableItemViewModel>> GetItems(IEnumerable<Document> documents, IEnumerable<Folder> folders, bool addPathToDocumentInfo = true)
        {
            var documentItems = (await documents.SelectAsync(async d => addPathToDocumentInfo
                ? await DocumentItemViewModel.CreateDocumentItemViewModelWithPath(d)
                : DocumentItemViewModel.Create(d, StorageInfo.Empty))).SortByPatternsAndName(d => d.Document.Name, _project!.DocumentOrderPatterns!);

            return folders.Select(f => FolderItemViewModel.Create(f))
                .OrderBy(f => f.Folder.Name.AsSortableBusinessName())
                .Cast<SelectableDownloadableItemViewModel>().Concat(documentItems).ToList();
        }

        private Document? CurrentDocument { get; set; }

        public Guid? FolderId { get; private set; }

        private Guid AnnotationId { get; set; }

        /// <summary>
        /// The items are new view model instances each time, so the selected document is marked
        /// again by matching its id; a folder with the same id is not matched because the item type
        /// is checked.
        /// </summary>
        private void RefreshList(IEnumerable<SelectableDownloadableItemViewModel> items)
        {
            if (Items.Any())
            {
                Items.Clear();
            }
            var itemsArray = items.ToArray();
            if (SelectedDocument != null)
            {
                var document = itemsArray.FirstOrDefault(x => x.ItemType == Client.Entities.ItemType.Document && x.GetId() == SelectedDocument.Id);
                if (document != null)
                {
                    document.Selected = true;
                }
            }
            Items.AddRange(itemsArray);
        }

        public string? SearchQuery
        {
            get { return _searchQuery; }
            set
            {
                // A null query passes through to Filter as null, which IsNullOrWhiteSpace treats
                // as blank and answers with the unfiltered list.
                if (SetProperty(ref _searchQuery, value))
                {
                    _modalFolderNavigationService.UpdateSearchQuery(value).FireAndForget();
                    Filter(_searchQuery!).FireAndForget();
                }
            }
        }

        public string? HyperlinkTitle
        {
            get { return _hyperlinkTitle; }
            set
            {
                if (SetProperty(ref _hyperlinkTitle, value))
                    _modalFolderNavigationService.UpdateHyperlinkTitle(value);
            }
        }

        public Document? SelectedDocument
        {
            get { return _selectedDocument; }
            set
            {
                // The service is updated first. Then the selection marks on items other than the
                // new document are cleared.
                if (SetProperty(ref _selectedDocument, value))
                {
                    _modalFolderNavigationService.UpdateSelectedDocument(value);
                    UnselectDocument(exceptCurrentlySelected: true);
                }
            }
        }

        public int SelectedPage
        {
            get { return _selectedPage; }
            set
            {
                if (SetProperty(ref _selectedPage, value))
                    _modalFolderNavigationService.UpdateSelectedPage(value);
            }
        }

        public string? Url
        {
            get { return _url; }
            set { SetProperty(ref _url, value); }
        }

        /// <summary>
        /// Runs on the thread pool. Each call replaces the cancellation token held in
        /// _searchDisposable, so overlapping calls cancel the older one.
        /// </summary>
        private async Task Filter(string query)
        {
            if (!_initialized) return;
            await Task.Run(async () =>
            {
                _searchDisposable.Disposable = new CancellationDisposable();
                var token = ((CancellationDisposable)_searchDisposable.Disposable).Token;
                if (string.IsNullOrWhiteSpace(query))
                {
                    if (_unfilteredList != null)
                    {
                        var unfilteredItems = _unfilteredList;
                        // The token is checked after each await, so a query that has been replaced
                        // by a newer one throws here and never refreshes the list.
                        token.ThrowIfCancellationRequested();
                        // Items is bound to the UI, so the list is rebuilt on the main thread.
                        // This call is not awaited.
                        Dispatcher.ExecuteOnMainThreadAsync(() => RefreshList(unfilteredItems));
                    }
                }
                else
                {
                    // Searches below FolderId, or the whole project when FolderId is null, and
                    // passes the token so the request itself can be cancelled.
                    var searchResult = await _searchService.SearchFolderTreeForDocuments(CurrentDocument!.ProjectId, FolderId, null, query, [], [], [], token);
                    token.ThrowIfCancellationRequested();
                    var items = (await GetItems(searchResult.Documents.Select(d => d.Document), searchResult.Folders))
                        .Do(i => i.SearchContext = query);
                    token.ThrowIfCancellationRequested();
                    Dispatcher.ExecuteOnMainThreadAsync(() => RefreshList(items));
                }
            });
        }

        public ObservableList<SelectableDownloadableItemViewModel> Items
        {
            get { return _items; }
            set { SetProperty(ref _items, value); }
        }

        /// <summary>
        /// With exceptCurrentlySelected true, this clears Selected on every selected item whose id
        /// differs from SelectedDocument's.
        /// </summary>
        private void UnselectDocument(bool exceptCurrentlySelected = false)
        {
            foreach (var doc in Items.Where(x => x.Selected))
            {
                if (exceptCurrentlySelected && doc.GetId() != SelectedDocument!.Id) doc.Selected = false;
            }
        }

        /// <summary>
        /// True only for the root popover, which has no folder id.
        /// </summary>
        public bool IsFirstPage => !FolderId.HasValue;

        private ICommand? _documentSelected;
        /// <summary>
        /// Picking a document selects it and sets the page; a single-page document gets page 1
        /// without a prompt. Picking a folder opens another popover of this view model for that
        /// folder and passes on the same document and annotation id, while the shared service
        /// carries the choices across.
        /// </summary>
        public ICommand DocumentSelected => _documentSelected ?? (_documentSelected = new MvxAsyncCommand<SelectableDownloadableItemViewModel>(async item =>
        {
            if (item.ItemType == Client.Entities.ItemType.Document)
            {
                UnselectDocument();
                item.Selected = true;
                var document = (DocumentItemViewModel)item;
                SelectedDocument = document.Document;
                if (document.Document.PageCount > 1)
                {
                    SelectedPage = await ShowPagePromptTask(document.Document.PageCount);
                }
                else
                {
                    SelectedPage = 1;
                }
            }
            else
            {
                this.ShowInPopoverViewModel<CreateHyperlinkViewModel>(StaticContext, new { document = CurrentDocument!.Serialize(), folderId = item.GetId(), annotationId = AnnotationId.ToString() });
            }
        }));

        /// <summary>
        /// The prompt starts at "1", and cancelling returns 1. Input is accepted only if it parses
        /// to a value from 1 to pageCount. For example, with pageCount 5, "7" or "abc" shows an
        /// error and asks again, while "3" returns 3. The method recurses until it gets valid input
        /// or a cancel.
        /// </summary>
        private async Task<int> ShowPagePromptTask(int pageCount)
        {
            var pageEntered = await _asyncAlert.Prompt(Localize("hyperlink_page_title"), string.Format(Localize("hyperlink_page_values"), pageCount), Localize("ok"),
                Localize("cancel"), Localize("hyperlink_page_placeholder"), true, false, false, false, 1.ToString(), null);

            if (pageEntered == null)
            {
                return 1;
            }

            if (int.TryParse(pageEntered, out int page))
            {
                if (page >= 1 && page <= pageCount)
                {
                    return page;
                }
            }

            await _asyncAlert.ShowSystem(Localize("hyperlink_page_error_title"), string.Format(Localize("hyperlink_page_error"), pageCount), Localize("ok"), null);
            return await ShowPagePromptTask(pageCount);
        }

        private ICommand? _rename;
        /// <summary>
        /// The prompt is prefilled with the current title. Cancelling leaves the title as it is;
        /// any other input is trimmed and stored, and the setter also sends it to the shared
        /// service.
        /// </summary>
        public ICommand Rename => _rename ?? (_rename = new MvxAsyncCommand(async () =>
        {
            async Task ShowHyperlinkNamePrompt()
            {
                var hyperlinkName = await _asyncAlert.Prompt(Localize("create_hyperlink_prompt"), null, Localize("ok"), 
                    Localize("cancel"), "", false, false, false, false, HyperlinkTitle, null);
                if (hyperlinkName == null) return;

                HyperlinkTitle = hyperlinkName.Trim();
            }

            await ShowHyperlinkNamePrompt().Safe();
        }));

        private ICommand? _create;
        public ICommand Create => _create ?? (_create = new MvxAsyncCommand(async () =>
        {
            // A hyperlink needs a target document or a URL; without either, an error is shown and
            // the popover stays open.
            if (SelectedDocument == null && string.IsNullOrEmpty(Url))
            {
                await _asyncAlert.ShowSystem(Localize("error"), Localize("target_document_required_for_create_hyperlink"), Localize("ok"));
                return;
            }

            try
            {
                var annotation = _annotationService.FindAnnotation(AnnotationId);
                if (annotation != null)
                {
                    annotation.IsTemporary = false;
                    annotation.Text = HyperlinkTitle;
                    
                    // When both are set, the URL wins and the link becomes external; the selected
                    // document is ignored.
                    if (!string.IsNullOrEmpty(Url))
                    {
                        annotation.HyperlinkInfo.Type = HyperlinkInfoType.ExternalLink;
                        annotation.HyperlinkInfo.Url = Url.AsHttps();
                    }
                    else if (SelectedDocument != null)
                    {
                        // The document id is stored both on the annotation and in HyperlinkInfo,
                        // together with the parent folder, name and chosen page.
                        annotation.HyperlinkTargetDocumentId = SelectedDocument.Id;
                        annotation.HyperlinkInfo.FolderId = SelectedDocument.ParentFolderId;
                        annotation.HyperlinkInfo.TargetDocumentId = SelectedDocument.Id;
                        annotation.HyperlinkInfo.TargetDocumentName = SelectedDocument.Name;
                        annotation.HyperlinkInfo.TargetDocumentPage = SelectedPage;
                        annotation.HyperlinkInfo.Type = HyperlinkInfoType.InternalLink;
                    }

                    // The save is not awaited. The popover closes even if no annotation matched
                    // AnnotationId.
                    _annotationService.AddOrUpdate(annotation.ToAnnotation(), false).FireAndForget();
                    _annotationService.UnselectAnnotations([annotation]);
                }
                ClosePopupAndUnsubscribe();
            }
            catch (Exception ex)
            {
                ex.LogException();
                _asyncAlert.ShowSystem(Localize("error"), Localize("cannot_create_hyperlink"), Localize("ok")).FireAndForget();
            }
        }));

        private ICommand? _cancel;
        public ICommand Cancel => _cancel ?? (_cancel = new MvxCommand(() =>
        {
            // Clears the temporary flag and then removes the annotation, so cancelling discards
            // the annotation this popover was editing.
            var annotation = _annotationService.FindAnnotation(AnnotationId);
            if (annotation != null)
            {
                annotation.IsTemporary = false;
                _annotationService.RemoveAnnotation(annotation, false);
            }
            ClosePopupAndUnsubscribe();
        }));
    }
}
