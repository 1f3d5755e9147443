/*
 * View model for a popover that edits a hyperlink annotation, pointing it at a website URL or at a
 * document page in the project. The first instance is the entry point: it seeds the modal folder
 * navigation service with the hyperlink's title, target document and page. Each folder the user
 * opens gets its own nested instance, and all of them read and write that shared state. Initialize
 * loads the folder or project contents into an unfiltered list, which Filter either shows as is or
 * replaces with search results. Update writes the chosen target back to the annotation, and Delete
 * removes it.
 */
using MvvmCross.Commands;
using MvvmCross.Plugin.Messenger;
using System.Reactive.Disposables;
using System.Windows.Input;
using Models.Navigation;
using LannoDor.Client.Entities;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Messages;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.PresentationHints;
using LannoDor.Core.Services;
using LannoDor.Core.Services.Entities;
using LannoDor.Core.Services.Modals;
using LannoDor.Core.ViewModels.Annotations;
using LannoDor.Core.ViewModels.Browse;
using Document = LannoDor.Client.Entities.Document;

namespace LannoDor.Core.ViewModels.Viewer;

public class EditHyperlinkViewModel(IAnnotationService annotationService, DocumentService documentService, IFolderService folderService, ProjectService projectService, SearchService searchService, ModalFolderNavigationService modalFolderNavigationService, IAsyncAlert asyncAlert) : BaseViewModel<EditHyperlinkNavModel>
{
    private readonly IAnnotationService _annotationService = annotationService;
    private readonly DocumentService _documentService = documentService;
    private readonly IFolderService _folderService = folderService;
    private readonly ProjectService _projectService = projectService;
    private readonly SearchService _searchService = searchService;
    private readonly ModalFolderNavigationService _modalFolderNavigationService = modalFolderNavigationService;
    private readonly IAsyncAlert _asyncAlert = asyncAlert;

    private MvxSubscriptionToken _token;
    /// <summary>
    /// True only for the instance opened as the entry point; only that instance seeds the shared
    /// navigation state from the hyperlink in Initialize.
    /// </summary>
    private bool _entryPoint;
    /// <summary>
    /// Set in Initialize once the unfiltered list is about to be built; Filter does nothing until
    /// then, so query changes made earlier in Initialize trigger no search.
    /// </summary>
    private bool _initialized;
    /// <summary>
    /// When set, the Hyperlink setter blanks Url instead of copying the stored one;
    /// DocumentSelected sets it for nested folder instances.
    /// </summary>
    private bool _clearUrl;
    private ICommand _closeCommand;
    /// <summary>
    /// Holds the cancellation for the running search; assigning a new one disposes the previous
    /// one, which cancels the older search.
    /// </summary>
    private readonly SerialDisposable _searchDisposable = new();
    private ICommand _backCommand;

    /// <summary>
    /// Every instance for the same hyperlink has the same context, so Close and PopViewHint calls
    /// act on that hyperlink's popover stack.
    /// </summary>
    public override string Context => Hyperlink.Id.ToString();

    public Guid? FolderId { get; private set; }
    private ICommand _renameCommand;
    private ICommand _updateCommand;
    private ICommand _deleteCommand;

    /// <summary>
    /// Provides DocumentOrderPatterns for sorting documents in GetItems, so it must be set before
    /// GetItems runs.
    /// </summary>
    private Project _project;
    private ObservableList<SelectableDownloadableItemViewModel> _items = [];
    private AnnotationViewModel _hyperlink;
    private string _searchQuery;
    private string _hyperlinkTitle;
    /// <summary>
    /// Snapshot of this level's folders and documents, shown whenever the search query is empty or
    /// whitespace.
    /// </summary>
    private SelectableDownloadableItemViewModel[] _unfilteredList;
    private Document _selectedDocument;
    private int _selectedPage;
    private string _url;
    private ICommand _documentSelected;

    /// <summary>
    /// Callback for the shared title observation; going through the property keeps its change
    /// check.
    /// </summary>
    private void UpdateHyperlink(string title) 
        => HyperlinkTitle = title;

    public override ICommand CloseCommand => _closeCommand ??= new MvxCommand(GoBackToViewHyperlink);
    public ICommand BackCommand => _backCommand ??= new MvxCommand(NavigateBack);

    public AnnotationViewModel Hyperlink
    {
        get => _hyperlink;
        set
        {
            SetProperty(ref _hyperlink, value);
            
            // Url is only filled when the annotation has hyperlink info; the Prepare overloads set
            // _clearUrl before Hyperlink so this check sees the current flag.
            if (_hyperlink is {HyperlinkInfo: not null})
            {
                Url = _clearUrl ? string.Empty : Hyperlink.HyperlinkInfo?.Url;
            }
        }
    }

    public ICommand RenameCommand => _renameCommand ??= new MvxAsyncCommand(async () => await ShowHyperlinkNamePrompt().Safe());
    public ICommand UpdateCommand => _updateCommand ??= new MvxAsyncCommand(Update);
    public ICommand DeleteCommand => _deleteCommand ??= new MvxAsyncCommand(Delete);

    public override void Prepare(EditHyperlinkNavModel parameter)
    {
        _entryPoint = parameter.EntryPoint;
        _clearUrl = parameter.ClearUrl;
        FolderId = parameter.FolderId;
        Hyperlink = _annotationService.FindAnnotation(parameter.AnnotationId);
    }

    public override void Prepare(LegacyNavigationModel parameter)
    {
        // Keys match the anonymous object built in DocumentSelected, which passes annotationId,
        // folderId and clearUrl but no isEntryPoint.
        _entryPoint = parameter.Get("isEntryPoint", e => e.SafeToBool());
        var id = parameter.Get("annotationId", a => a.SafeToGuid());
        _clearUrl = parameter.Get("clearUrl", cu => cu.SafeToBool());
        Hyperlink = _annotationService.FindAnnotation(id);

        FolderId = parameter.Get("folderId", f => f.SafeToNullableGuid());
    }

    public override async Task Initialize()
    {
        await base.Initialize();
        
        // Only the entry point copies the stored target into the shared state; nested instances
        // receive it through the Observe calls below.
        if (_entryPoint)
        {
            Document document = null;
            
            if (Hyperlink.HyperlinkTargetDocumentId.HasValue)
            {
                document = await _documentService.GetDocument(Hyperlink.HyperlinkTargetDocumentId.Value);
            }
            
            SearchQuery = string.Empty;
            HyperlinkTitle = Hyperlink.Text;
            SelectedDocument = document;
            // Pushed explicitly as well, because the setter only notifies the service when the
            // value changes; a null document assigned over a null field would not reach it.
            _modalFolderNavigationService.UpdateSelectedDocument(document);
            SelectedPage = Hyperlink.HyperlinkInfo.TargetDocumentPage;
        }

        Observe(_modalFolderNavigationService.GetAndObserveSearchQuery(), searchQuery => SearchQuery = searchQuery);
        Observe(_modalFolderNavigationService.GetAndObserveHyperlinkTitle(), UpdateHyperlink);
        Observe(_modalFolderNavigationService.GetAndObserveSelectedDocument(), document => SelectedDocument = document);
        Observe(_modalFolderNavigationService.GetAndObserveSelectedPage(), page => SelectedPage = page);
        
        // The handler unsubscribes itself before closing, so each instance reacts to
        // CloseAllPopups once.
        _token = _messenger.Subscribe<CloseAllPopups>(_ =>
        {
            _messenger.Unsubscribe<CloseAllPopups>(_token);
            Close(Context);
        });

        var documents = new List<Document>();
        var folders = new List<LannoDor.Client.Entities.Folder>();

        // A nested folder instance lists that folder's direct children and loads the project only
        // for its ordering patterns; the root lists the whole project's top level.
        if (FolderId.HasValue)
        {
            var folder = await _folderService.GetFolder(FolderId.Value, true);
            documents.AddRange(folder.Documents);
            folders.AddRange(folder.Folders);
            _project = await _projectService.GetSimpleProject(folder.ProjectId);
        }
        else
        {
            var project = await _projectService.GetProject(Hyperlink.ProjectId, true);
            documents.AddRange(project.Documents);
            folders.AddRange(project.Folders);
            _project = project;
        }

        _initialized = true;
        var list = await GetItems(documents, folders, false);
        _unfilteredList = list.ToArray();

        // Runs with whatever query the shared service has pushed by now, so a nested instance
        // opens already filtered by the query typed at the previous level.
        Filter(SearchQuery).FireAndForget();
    }
    
    /// <summary>
    /// A nested folder level pops one view to return to its parent; the root has no parent and
    /// closes instead.
    /// </summary>
    private void NavigateBack()
    {
        if (FolderId.HasValue)
        {
            NavigationService.ChangePresentation(new PopViewHint(1, Context));
        }
        else
        {
            CloseCommand.ExecuteIfPossible();
        }
    }
    
    /// <summary>
    /// Drops the CloseAllPopups subscription first so the pending handler does not close this
    /// context a second time.
    /// </summary>
    private void GoBackToViewHyperlink()
    {
        _messenger.Unsubscribe<CloseAllPopups>(_token);
        NavigationService.ChangePresentation(new PopViewHint(0, Context, true));
    }

    /// <summary>
    /// Folders come first, ordered by business-style name, then documents ordered by the project's
    /// patterns. Search results pass true so documents from anywhere in the tree carry their path;
    /// browsing passes false.
    /// </summary>
    private async Task<IEnumerable<SelectableDownloadableItemViewModel>> GetItems(IEnumerable<Document> documents, IEnumerable<LannoDor.Client.Entities.Folder> folders, bool addPathToDocumentInfo = true)
    {
        // Convert the documents to document item view models
        var documentItems = (await documents.SelectAsync(async d => addPathToDocumentInfo 
            ? await DocumentItemViewModel.CreateDocumentItemViewModelWithPath(d) 
            : DocumentItemViewModel.Create(d, StorageInfo.Empty, null, 3)))
            .SortByPatternsAndName(d => d.Document.Name, _project.DocumentOrderPatterns);
        
        // Concat and convert to list
        return folders
            .Select(f => FolderItemViewModel.Create(f))
            .OrderBy(f => f.Folder.Name.AsSortableBusinessName())
            .Cast<SelectableDownloadableItemViewModel>()
            .Concat(documentItems)
            .ToList();
        
    }
    
    /// <summary>
    /// Marks the item matching the selected document before adding, so a document chosen at another
    /// level stays highlighted after a refresh or search.
    /// </summary>
    private void RefreshList(IEnumerable<SelectableDownloadableItemViewModel> items)
    {
        if (Items.Any())
        {
            Items.Clear();
        }
        
        if (SelectedDocument is not null)
        {
            var selectedDocumentItem = items.FirstOrDefault(x => x.ItemType == ItemType.Document && x.GetId() == SelectedDocument.Id);

            if (selectedDocumentItem is not null)
            {
                selectedDocumentItem.Selected = true;
            }
        }

        Items.AddRange(items);
    }

    public string SearchQuery
    {
        get => _searchQuery;
        set
        {
            // Only a real change is pushed to the shared service and re-filtered, so a value
            // echoed back from the service does not start another search.
            if (SetProperty(ref _searchQuery, value))
            {
                _modalFolderNavigationService.UpdateSearchQuery(value).FireAndForget();

                Filter(_searchQuery).FireAndForget();
            }
        }
    }

    public string HyperlinkTitle
    {
        get => _hyperlinkTitle;
        set
        {
            if (SetProperty(ref _hyperlinkTitle, value))
            {
                _modalFolderNavigationService.UpdateHyperlinkTitle(value);
            }
        }
    }

    /// <summary>
    /// Runs the search off the UI thread. Each run installs a fresh cancellation, cancelling the
    /// previous run, so a slower older search cannot overwrite the list for a newer query.
    /// </summary>
    private async Task Filter(string query)
    {
        if (!_initialized)
        {
            return;
        }
 
        await Task.Run(async () =>
                {
                    var cancellationTokenSource = new CancellationDisposable();
                    _searchDisposable.Disposable = cancellationTokenSource;
                    var cancellationToken = cancellationTokenSource.Token;
            
                    IEnumerable<SelectableDownloadableItemViewModel> items;
                    
                    if (string.IsNullOrWhiteSpace(query))
                    {
                        // The unfilteredList check covers an empty query that comes in before
                        // Initialize has built the list.
                        if (_unfilteredList is null) return;
                        items = _unfilteredList;
                    }
                    else
                    {
                        // The search is scoped to the hyperlink's project and, in a nested
                        // instance, to the current folder.
                        var result = await _searchService.SearchFolderTreeForDocuments(_hyperlink.ProjectId, FolderId, null, query, [], [], [], cancellationToken);
                        cancellationToken.ThrowIfCancellationRequested();
                        var docItems = await GetItems(result.Documents.Select(d => d.Document), result.Folders);
                        items = docItems.Do(i => i.SearchContext = query);
                    }

                    // Checked again after building the items, since a newer query may have
                    // cancelled this one in the meantime.
                    cancellationToken.ThrowIfCancellationRequested();

                    // Items is bound to the UI, so the refresh is sent to the main thread.
                    Dispatcher.ExecuteOnMainThreadAsync(() => RefreshList(items));
                });
    }

    public ObservableList<SelectableDownloadableItemViewModel> Items
    {
        get => _items;
        set => SetProperty(ref _items, value);
    }

    public Document SelectedDocument
    {
        get => _selectedDocument;
        set
        {
            if (SetProperty(ref _selectedDocument, value))
            {
                _modalFolderNavigationService.UpdateSelectedDocument(_selectedDocument);
                // Clears the selection flag on every other selected item and keeps the one whose
                // id matches the new document.
                UnselectDocument(true);
            }
        }
    }

    public int SelectedPage
    {
        get => _selectedPage;
        set
        {
            if (SetProperty(ref _selectedPage, value))
            {
                _modalFolderNavigationService.UpdateSelectedPage(value);
            }
        }
    }

    public string Url
    {
        get => _url;
        set => SetProperty(ref _url, value);
    }

    private void UnselectDocument(bool exceptCurrentlySelected = false)
    {
        // An item is kept when its id equals SelectedDocument.Id; only items whose id differs are
        // cleared, and only when exceptCurrentlySelected is true.
        var selectedDocuments = Items.Where(x => x.Selected);

        foreach (var document in selectedDocuments)
        {
            if (exceptCurrentlySelected && document.GetId() != SelectedDocument.Id)
            {
                document.Selected = false;
            }
        }
    }

    public ICommand DocumentSelected => _documentSelected ??= new MvxAsyncCommand<SelectableDownloadableItemViewModel>(async (item) =>
    {
        // A document item becomes the target and asks for a page. A folder item opens a nested
        // instance for that folder instead.
        if (item.ItemType == ItemType.Document)
        {
            UnselectDocument();
            item.Selected = true;
            var document = (DocumentItemViewModel) item;

            SelectedDocument = document.Document;

            if (document.Document.PageCount > 1)
            {
                // The prompt returns a page from 1 to PageCount; cancelling it yields page 1. A
                // single-page document skips the prompt.
                SelectedPage = await ShowPagePromptTask(document.Document.PageCount);
            }
            else
            {
                SelectedPage = 1;
            }
        }
        else
        {
            // The typed URL is stored on the hyperlink info before opening the nested folder
            // instance, which starts with an empty Url because clearUrl is true.
            Hyperlink.HyperlinkInfo.Url = Url;
            ShowInPopoverViewModel<EditHyperlinkViewModel>(Context, new
            {
                annotationId = Hyperlink.Id,
                folderId = item.GetId().ToString(),
                clearUrl = true
            });
        }
    });

    private async Task<int> ShowPagePromptTask(int pageCount)
    {
        var pageEntered = await _asyncAlert.Prompt(
            Localize("hyperlink_page_title"),
            string.Format(Localize("hyperlink_page_values"), pageCount),
            Localize("ok"),
            Localize("cancel"),
            Localize("hyperlink_page_placeholder"),
            true,
            prefilledValue: 1.ToString());

        // A null result means the user cancelled, so the first page is used.
        if (pageEntered == null)
        {
            return 1;
        }


        if (int.TryParse(pageEntered, out var page))
        {
            // For example, with pageCount 5 the input "3" is returned, while "7", "0" or "abc"
            // fall through to the error.
            if (page >= 1 && page <= pageCount)
            {
                return page;
            }
        }

        await _asyncAlert.ShowSystem(Localize("hyperlink_page_error_title"), string.Format(Localize("hyperlink_page_error"), pageCount), Localize("ok"));
        // Prompts again after the error, repeating until a valid page is entered or the prompt is
        // cancelled.
        return await ShowPagePromptTask(pageCount);
    }

    private async Task ShowHyperlinkNamePrompt()
    {
        var hyperlinkName = await _asyncAlert.Prompt(Localize("create_hyperlink_prompt"), null, Localize("ok"), Localize("cancel"), "", prefilledValue: HyperlinkTitle);

        // A null result means the user cancelled, and the current title is kept.
        if (hyperlinkName == null) return;

        // The new title goes through the property, which also pushes it to the shared service for
        // the other instances.
        HyperlinkTitle = hyperlinkName.Trim();
    }

    private async Task Delete()
    {
        var shouldContinue = await _asyncAlert.ShowSystem(Localize("delete_hyperlink"), Localize("delete_hyperlink_confirmation"), Localize("yes"), Localize("no"));

        if (!shouldContinue) return;

        try
        {
            // The delete, the HyperlinkDeleted message and the close sit in one try block, so a
            // failure shows an error alert and leaves the popover open.
            _annotationService.DeleteAnnotations([Hyperlink]);

            _messenger.Publish(new HyperlinkDeleted(this, Hyperlink));
            Close(Context);
        }
        catch (Exception)
        {
            _asyncAlert.ShowSystem(Localize("error"), Localize("cannot_delete_hyperlink"), Localize("ok")).FireAndForget();
        }
    }

    private async Task Update()
    {
        // Either a URL or a selected document is required; with neither, nothing is changed.
        if (SelectedDocument == null && string.IsNullOrEmpty(Url))
        {
            await _asyncAlert.ShowSystem(Localize("error"), Localize("target_document_required_for_update_hyperlink"), Localize("ok"));
            return;
        }

        try
        {
            // Snapshot taken before any edits, so NotifyHyperlinkEdited receives both the old and
            // new state.
            var before = Hyperlink.ToAnnotation();

            Hyperlink.Text = HyperlinkTitle;

            // A non-empty URL wins over a selected document, and the document target fields are
            // cleared.
            if (!string.IsNullOrEmpty(Url))
            {
                Hyperlink.HyperlinkInfo.Type = LannoDor.Client.Entities.Annotations.HyperlinkInfoType.Website;

                if (!Url.StartsWith("http://", StringComparison.CurrentCultureIgnoreCase) &&
                    !Url.StartsWith("https://", StringComparison.CurrentCultureIgnoreCase))
                {
                    _url = "http://" + Url;
                }

                Hyperlink.HyperlinkTargetDocumentId = null;
                Hyperlink.HyperlinkInfo.FolderId = null;
                Hyperlink.HyperlinkInfo.TargetDocumentId = null;
                Hyperlink.HyperlinkInfo.TargetDocumentName = string.Empty;
                Hyperlink.HyperlinkInfo.TargetDocumentPage = 0;
                Hyperlink.HyperlinkInfo.Type = LannoDor.Client.Entities.Annotations.HyperlinkInfoType.Website;
                Hyperlink.HyperlinkInfo.Url = Url;
            }
            else if (SelectedDocument is not null)
            {
                // Internal link: stores the document, its parent folder, its name and the chosen
                // page, and empties the URL.
                Hyperlink.HyperlinkTargetDocumentId = SelectedDocument.Id;
                Hyperlink.HyperlinkInfo.FolderId = SelectedDocument.ParentFolderId;
                Hyperlink.HyperlinkInfo.TargetDocumentId = SelectedDocument.Id;
                Hyperlink.HyperlinkInfo.TargetDocumentName = SelectedDocument.Name;
                Hyperlink.HyperlinkInfo.TargetDocumentPage = SelectedPage;
                Hyperlink.HyperlinkInfo.Type = LannoDor.Client.Entities.Annotations.HyperlinkInfoType.Internal;
                Hyperlink.HyperlinkInfo.Url = string.Empty;
            }

            var after = Hyperlink.ToAnnotation();

            // The save is started without being awaited; the popover closes without waiting for it
            // to finish.
            _annotationService.AddOrUpdate(after).FireAndForget();
            _annotationService.NotifyHyperlinkEdited(before, after);

            _messenger.Publish(new HyperlinkUpdated(this, Hyperlink));
            // Closes only after the HyperlinkUpdated message is published, and only on success;
            // the catch logs the error and keeps the popover open.
            GoBackToViewHyperlink();
        }
        catch (Exception e)
        {
            e.LogException();
            _asyncAlert.ShowSystem(Localize("error"), Localize("cannot_update_hyperlink"), Localize("ok")).FireAndForget();
        }
    }
}
