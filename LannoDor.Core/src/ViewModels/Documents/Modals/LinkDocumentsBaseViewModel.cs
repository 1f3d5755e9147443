/*
 * Drives a modal in which the user walks a project's folder tree, optionally searches it, and
 * ticks documents to link. Prepare takes the navigation parameters, then Initialize loads the
 * project and Refresh lists the current folder or the project root. Filter either reuses that
 * listing or runs a background search, and RefreshList then puts the result into Items on the main
 * thread. Opening a folder pushes a child view model with the same parameters, and each level's
 * selection list is kept in step with the others through DocumentSelectedMessage and
 * SearchQueryMessage. Link or Cancel ends the modal by publishing CloseLinkDocumentsModalMessage
 * with the selection or with null.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows.Input;
using LannoDor.Client;
using LannoDor.Client.Entities;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Messages.Documents;
using LannoDor.Core.Services;
using LannoDor.Core.Services.Entities;
using LannoDor.Core.ViewModels.Browse;
using LannoDor.Settings;
using DocumentItemViewModel = LannoDor.Core.ViewModels.Browse.DocumentItemViewModel;

namespace LannoDor.Core.ViewModels.Documents.Modals
{
    public class LinkDocumentsBaseViewModel : BaseViewModel<LinkDocumentsBaseViewModel.Params, IList<DocumentItemViewModel>>
    {
        private Project _project;
        /// <summary>
        /// Documents picked at this level, seeded from the caller's list in Prepare and updated by
        /// HandleDocumentSelected; it can hold items not currently in Items, which is why
        /// RefreshList re-marks matches by id.
        /// </summary>
        private readonly ObservableList<DocumentItemViewModel> _selectedItems = new();
        private Guid _projectId;
        private Guid? _folderId;
        /// <summary>
        /// Last result of Filter, kept so that clearing the query can blank the SearchContext of
        /// the items from the previous search.
        /// </summary>
        private IEnumerable<SelectableDownloadableItemViewModel> _searchResultItems;
        /// <summary>
        /// The full listing built by Refresh, reused by Filter whenever the query is blank so
        /// nothing has to be reloaded.
        /// </summary>
        private IList<SelectableDownloadableItemViewModel> _unfilteredItems;
        /// <summary>
        /// Holds the CancellationDisposable of the current Filter run; assigning a new one or null
        /// disposes the previous one, which cancels its token.
        /// </summary>
        private readonly SerialDisposable _searchDisposable = new();
        private readonly IFolderService _folderService;
        private readonly SearchService _searchService;
        private readonly ProjectService _projectService;

        /// <summary>
        /// Arguments for opening a subfolder: same project, selection list and query, so the child
        /// level starts with the user's current search and ticks.
        /// </summary>
        private Params NavigationArgs(Guid folderId)
        {
            return new Params
            {
                ProjectId = _projectId,
                FolderId = folderId,
                SelectedItems = _selectedItems,
                SearchQuery = SearchQuery
            };
        }

        /// <summary>
        /// Counts only entries still marked Selected, e.g. three entries of which one was unticked
        /// give 2 in the text; an empty list gives an empty string.
        /// </summary>
        public string SelectedItemsFormatted =>
            _selectedItems.None() ? string.Empty : string.Format(Localize("link_documents_selected_count"), _selectedItems.Count(i => i.Selected));

        public class Params
        {
            public Guid ProjectId { get; set; }
            public Guid? FolderId { get; set; }
            public IList<DocumentItemViewModel> SelectedItems { get; set; }
            public string SearchQuery { get; set; }
        }

        public string SearchQuery
        {
            get => _searchQuery;
            set
            {
                // SetProperty reports true only on a real change, so when another level echoes
                // this query back through SearchQueryMessage the publish stops here instead of
                // bouncing between instances.
                if (SetProperty(ref _searchQuery, value))
                {
                    _messenger.Publish(new SearchQueryMessage(this) { SearchQuery = _searchQuery });
                }
            }
        }

        /// <summary>
        /// True only when there is nothing to show and no query is set, so an empty search result
        /// does not count as an empty folder.
        /// </summary>
        public bool ShowEmptyMessage => Items.None() && string.IsNullOrEmpty(SearchQuery);

        public ICommand LinkCommand { get; private set; }
        public ICommand CancelCommand { get; private set; }

        public ICommand SelectItemCommand { get; private set; }
        private string _searchQuery;

        public ObservableList<SelectableItemViewModel> Items { get; } = new();

        public LinkDocumentsBaseViewModel(IFolderService folderService, ProjectService projectService, SearchService searchService)
        {
            _folderService = folderService;
            _projectService = projectService;
            _searchService = searchService;

            // Query edits trigger filtering only once the project is loaded, which drops the value
            // set in Prepare; Initialize applies that one through Refresh. Throttle lets a burst
            // of typing run a single Filter, and ObserveOn returns to the context captured at
            // construction.
            ObservePropertyChanged(nameof(SearchQuery)) //
            .Where(_ => _project != null)
            .Throttle(Constants.SearchThrottleDelay)
            .ObserveOn(SynchronizationContext.Current)
            .Subscribe(
                _ => Filter(_searchQuery).FireAndForget()).DisposeWith(Subscriptions);

            // Every open level receives this, including the one that published it, so all
            // selection lists follow a toggle made at any depth.
            _messenger
                .SubscribeOnMainThread<DocumentSelectedMessage>(message => HandleDocumentSelected(message.SelectedDocument))
                .DisposeWith(Subscriptions);

            // Keeps this level's query in step with a search typed at another level.
            _messenger.SubscribeOnMainThread<SearchQueryMessage>(message => SearchQuery = message.SearchQuery).DisposeWith(Subscriptions);
        }

        public override async Task Initialize()
        {
            await base.Initialize();

            // _project must be set before Refresh, because GetItems sorts by its
            // DocumentOrderPatterns and the search uses its id.
            _project = await _projectService.GetSimpleProject(_projectId);
            await Refresh();
        }

        public override void Prepare(Params parameter)
        {
            _projectId = parameter.ProjectId;
            _folderId = parameter.FolderId;
            SearchQuery = parameter.SearchQuery;

            if (!parameter.SelectedItems.None())
            {
                _selectedItems.AddRange(parameter.SelectedItems);
            }

            // Each rebuild of Items re-evaluates the link command and refreshes the count text and
            // the empty-state flag bound to the view.
            Observable
                .FromEventPattern<NotifyCollectionChangedEventHandler, NotifyCollectionChangedEventArgs>(
                    h => Items.CollectionChanged += h,
                    h => Items.CollectionChanged -= h)
                .Subscribe(
                    _ =>
                    {
                        LinkCommand.RaiseCanExecuteChanged();
                        RaisePropertyChanged(nameof(SelectedItemsFormatted)).FireAndForget();
                        RaisePropertyChanged(nameof(ShowEmptyMessage)).FireAndForget();
                    })
                .DisposeWith(Subscriptions);
        }

        protected override void InitCommands()
        {
            base.InitCommands();
            LinkCommand = CommandFactory.CreateCommand(() => CloseWithResult(_selectedItems), () => _selectedItems != null);
            CancelCommand = CommandFactory.CreateCommand(() => CloseWithResult(null));
            SelectItemCommand = CommandFactory.CreateCommand<SelectableDownloadableItemViewModel>(SelectItem);
        }

        public override void ViewWillDisappear()
        {
            base.ViewWillDisappear();
            // Replacing the held disposable with null disposes it, which cancels any search still
            // running when the view goes away.
            _searchDisposable.Disposable = null;
        }

        private void CloseWithResult(IList<DocumentItemViewModel> selectedItems)
        {
            // Cancel passes null here, so a listener can tell a cancel apart from linking an empty
            // selection.
            _messenger.Publish(new CloseLinkDocumentsModalMessage(this) { DocumentsToLink = selectedItems });
        }

        private async Task Refresh()
        {
            var documents = new List<Document>();
            var folders = new List<Folder>();

            // With a folder id the listing is that folder's documents and subfolders; without one
            // it comes from the project itself.
            if (_folderId != null)
            {
                var folder = await _folderService.GetFolder((Guid)_folderId, true);
                documents.AddRange(folder.Documents);
                folders.AddRange(folder.Folders);
            }
            else
            {
                var project = await _projectService.GetProject(_project.Id, true);
                documents.AddRange(project.Documents);
                folders.AddRange(project.Folders);
            }

            // Paths are not added, since these items come straight from the folder or project
            // being shown.
            var list = await GetItems(documents, folders, false);

            _unfilteredItems = list.ToArray();
            await Filter(SearchQuery);
        }

        private async Task Filter(string searchQuery)
        {
            // Whitespace-only queries count as no search, so a query of "  " shows the full
            // listing.
            var isNotSearching = string.IsNullOrWhiteSpace(searchQuery);

            if (isNotSearching)
            {
                // Items left over from the previous search lose their search context before the
                // unfiltered list is shown again.
                foreach (var item in _searchResultItems.Safe())
                {
                    item.SearchContext = string.Empty;
                }
            }

            _searchResultItems = await Task.Run<IEnumerable<SelectableDownloadableItemViewModel>>(
                async () =>
                {
                    // Storing a new token here cancels the token of any earlier run that is still
                    // in flight.
                    var cancellationDisposable = new CancellationDisposable();
                    _searchDisposable.Disposable = cancellationDisposable;
                    var cancellationToken = cancellationDisposable.Token;
                    IEnumerable<SelectableDownloadableItemViewModel> result;

                    if (isNotSearching)
                    {
                        if (_unfilteredItems.None())
                        {
                            return Enumerable.Empty<SelectableDownloadableItemViewModel>();
                        }

                        result = _unfilteredItems;
                    }
                    else
                    {
                        try
                        {
                            // Searches under the current project and folder with the three filter
                            // lists left empty, passing !IsConnected as the last argument.
                            var response = await _searchService.SearchFolderTreeForDocuments(
                                _project.Id,
                                _folderId,
                                null,
                                searchQuery,
                                [],
                                [],
                                [],
                                cancellationToken,
                                !IsConnected);

                            // A run superseded while awaiting the service throws here, and the
                            // catch below turns that into an empty result.
                            cancellationToken.ThrowIfCancellationRequested();

                            // Search hits can lie in nested folders, so these items get their path
                            // added and carry the query as SearchContext.
                            var items = await GetItems(response.Documents.Select(d => d.Document), response.Folders, true);
                            result = items.Do(i => i.SearchContext = searchQuery);
                        }
                        catch
                        {
                            return Enumerable.Empty<SelectableDownloadableItemViewModel>();
                        }
                    }

                    cancellationToken.ThrowIfCancellationRequested();
                    return result;
                });

            // Items is bound to the view, so it is only changed on the main thread.
            await Dispatcher.ExecuteOnMainThreadAsync(() => RefreshList(_searchResultItems), true);
        }

        private void RefreshList(IEnumerable<SelectableDownloadableItemViewModel> items)
        {
            if (!Items.None())
            {
                Items.Clear();
            }

            var itemsArray = items.Safe().ToArray();

            if (!_selectedItems.None())
            {
                // Search and refresh build new item instances, so ticks are carried over by id: a
                // selected document with id X marks the new document item with id X, while folders
                // are never matched.
                foreach (var oldItem in _selectedItems.Where(si => si.Selected))
                {
                    var item = itemsArray.FirstOrDefault(x => x.ItemType == ItemType.Document && x.GetId() == oldItem.GetId());
                    if (item != null)
                    {
                        item.Selected = true;
                    }
                }
            }

            Items.AddRange(itemsArray);
        }

        private async Task<IEnumerable<SelectableDownloadableItemViewModel>> GetItems(IEnumerable<Document> documents, IEnumerable<Folder> folders, bool addPathToDocumentInfo = true)
        {
            // Documents are ordered by the project's order patterns and then by name, and folders
            // by their sortable name; the returned list puts all folders before all documents.
            var documentItems = (await documents.SelectAsync(async d =>
                    addPathToDocumentInfo ? await DocumentItemViewModel.CreateDocumentItemViewModelWithPath(d) : DocumentItemViewModel.Create(d, StorageInfo.Empty))) //
                .SortByPatternsAndName(d => d.Document.Name, _project.DocumentOrderPatterns);

            var sortedFolders = folders.Select(f => FolderItemViewModel.Create(f, null)).OrderBy(f => f.Folder.Name.AsSortableBusinessName());

            return sortedFolders.Cast<SelectableDownloadableItemViewModel>().Concat(documentItems).ToList();
        }

        private void SelectItem(SelectableDownloadableItemViewModel item)
        {
            // A folder opens a deeper level; a document toggles its tick and broadcasts it so
            // every level's selection list follows.
            switch (item.ItemType)
            {
                case ItemType.Folder:
                    ShowViewModel<LinkDocumentsChildViewModel, Params>(NavigationArgs(item.GetId()));
                    break;
                case ItemType.Document:
                    item.Selected = !item.Selected;
                    _messenger.Publish(new DocumentSelectedMessage(this) { SelectedDocument = item as DocumentItemViewModel });
                    break;
            }
        }

        private void HandleDocumentSelected(DocumentItemViewModel item)
        {
            // Adds on a tick and removes on an untick, and the membership checks make a repeated
            // message change nothing.
            if (item.Selected && !_selectedItems.Contains(item))
            {
                _selectedItems.Add(item);
            }
            else if (!item.Selected && _selectedItems.Contains(item))
            {
                _selectedItems.Remove(item);
            }

            RaisePropertyChanged(nameof(SelectedItemsFormatted));
        }
    }

    /// <summary>
    /// Navigation target for subfolders, so each level of the tree is a separate instance with the
    /// same behaviour.
    /// </summary>
    public class LinkDocumentsChildViewModel : LinkDocumentsBaseViewModel
    {
        public LinkDocumentsChildViewModel(IFolderService folderService, ProjectService projectService, SearchService searchService)
            : base(folderService, projectService, searchService)
        {
        }
    }
}
