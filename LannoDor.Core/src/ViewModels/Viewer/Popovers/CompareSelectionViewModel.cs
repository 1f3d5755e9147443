/*
 * A popover view model for choosing what to compare with the document shown in a
 * DocumentViewerViewModel: either another revision of that document or any document in its
 * project. It switches between a revision list, fetched once and cached, and a folder listing that
 * a search query can filter. Tapping a folder opens a nested copy of this popover. Every level
 * pushes the selected document, search query and page into the shared
 * ModalFolderNavigationService. Prepare must run before ReadyAsync because ReadyAsync reads
 * CurrentDocument, and closing reports SelectionComplete with true after Compare or false after
 * Close.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Diacritics.Extensions;
using MvvmCross.Commands;
using MvvmCross.Plugin.Messenger;
using LannoDor.Client;
using LannoDor.Client.Entities;
using LannoDor.Core.Extensions;
using LannoDor.Core.Helpers;
using LannoDor.Core.Interfaces;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.Services;
using LannoDor.Core.Services.Entities;
using LannoDor.Core.Services.Modals;
using LannoDor.Core.ViewModels.Browse;
using LannoDor.Logging;

namespace LannoDor.Core.ViewModels.Viewer.Popovers {
	public class CompareSelectionViewModel : BaseViewModel, IHasCallingViewModel<DocumentViewerViewModel> {
		private readonly IDocumentService _documentService;
		private readonly IFolderService _folderService;
		private readonly SearchService _searchService;
		private readonly IProjectService _projectService;
		private readonly IAsyncAlert _asyncAlert;
		private readonly ModalFolderNavigationService _modalFolderNavigationService;

		public CompareSelectionViewModel(
			IDocumentService documentService,
			IFolderService folderService,
			IProjectService projectService,
			SearchService searchService,
			IAsyncAlert asyncAlert,
			ModalFolderNavigationService modalFolderNavigationService) {
			_documentService = documentService;
			_folderService = folderService;
			_projectService = projectService;
			_searchService = searchService;
			_asyncAlert = asyncAlert;
			_modalFolderNavigationService = modalFolderNavigationService;

			// Revision mode is the default; Prepare turns it off where it does not apply, and
			// ReadyAsync loads whichever list this flag selects.
			IsRevisions = true;

			// Keeps the query in step with the shared service, so nested popovers start with the
			// query typed at an outer level.
			Observe(_modalFolderNavigationService.GetAndObserveSearchQuery(), (searchQuery) => SearchQuery = searchQuery);
			// Makes bound toggle buttons re-query their enabled state whenever connectivity
			// changes.
			Observe(this.ObservePropertyChanged(() => IsConnected), (_) => ToggleShowRevision.RaiseCanExecuteChanged());
		}

		public const string StaticContext = nameof(CompareSelectionViewModel);

		public DocumentViewerViewModel CallingViewModel { get; set; }

		public override string Context { get; set; } = StaticContext;

		private bool _isRevisions;

		private readonly ObservableList<SelectableItemViewModel> _items = new ObservableList<SelectableItemViewModel>();
		private readonly CompositeDisposable _navigationDisposable = new CompositeDisposable();
		/// <summary>
		/// Holds the cancellation of the running Filter call, so assigning a new value cancels the
		/// previous search.
		/// </summary>
		private readonly SerialDisposable _searchDisposable = new SerialDisposable();

		public override void ViewWillDisappear() {
			base.ViewWillDisappear();
			// Assigning null disposes the current CancellationDisposable, which cancels any search
			// still in flight when the view leaves.
			_searchDisposable.Disposable = null;
		}

		public bool IsRevisions {
			get => _isRevisions;
			set {
				SetProperty(ref _isRevisions, value);
				RaisePropertyChanged(() => BackButtonVisible);
				ToggleShowRevision.RaiseCanExecuteChanged();
			}
		}
		public string RevisionText => CurrentDocument?.Name;

		private Document _selectedDocument;
		public Document SelectedDocument
		{
			get => _selectedDocument;
			set
			{
				SetProperty(ref _selectedDocument, value);
				CompareCommand.RaiseCanExecuteChanged();
			}
		}

		private ICommand _toggleShowRevision;
		public ICommand ToggleShowRevision =>
			_toggleShowRevision ?? (_toggleShowRevision = new MvxAsyncCommand<bool>(async (isRevision) => {
					if (!IsConnected && isRevision) {
						_asyncAlert.ShowSystem(Localize("connectivity_error_title"), Localize("connectivity_error_message_compare"), Localize("ok")).FireAndForget();
						return;
					}
					
					IsRevisions = isRevision;
					if (IsRevisions)
						await RefreshRevisionList();
					else
						await RefreshProjectItems();

				}, (isRevision) => !IsRevisions == isRevision));

		private bool _isEntryPoint;
		public bool IsEntryPoint {
			get => _isEntryPoint;
			set {
				SetProperty(ref _isEntryPoint, value);
				RaisePropertyChanged(() => BackButtonVisible);
			}
		}

		public bool BackButtonVisible => !IsEntryPoint && !IsRevisions;

		private ICommand _closeCommand;
		public override ICommand CloseCommand => _closeCommand ?? (_closeCommand = new MvxCommand((() => {
			Close(StaticContext);
			_modalFolderNavigationService.SelectionComplete(false);
		})));

		private ICommand _selectItemCommand;
		public ICommand SelectItemCommand => _selectItemCommand ?? (_selectItemCommand = new MvxAsyncCommand<SelectableDownloadableItemViewModel>(
			execute: async item => {
				if (item.ItemType == ItemType.FOLDER) {
					// A nested popover gets the same document and toggle visibility plus the
					// tapped folder id. Because isEntryPoint is false there, Prepare puts it in
					// project mode.
					ShowInPopoverViewModel<CompareSelectionViewModel>(StaticContext, new { isEntryPoint = false, document = CurrentDocument.Serialize(), folderId = item.GetId(), canSeeToggle = CanSeeRevisionToggle });
					return;
				}

				// Selection is single-choice across cached revisions, cached project items and the
				// visible items, so any other selected item is cleared by id.
				var list = _revisionList.Safe().Concat(_unfilteredProjectItems.Safe()).Concat(Items.OfType<SelectableDownloadableItemViewModel>());
				foreach (var i in list.Where(i => i.Selected && i.GetId() != item.GetId())) {
					i.Selected = false;
				}

				item.Selected = true;

				var selectedRevision = item as CompareItemViewModel;
				Document selectedDocument = null;
				if (selectedRevision != null) {
					selectedDocument = selectedRevision.Document;
				}
				
				// An item can be a revision wrapper or a document item; either way its Document
				// becomes the candidate for comparison.
				DocumentItemViewModel selectedDocumentItem = item as DocumentItemViewModel;
				if (selectedDocumentItem != null) {
					selectedDocument = selectedDocumentItem.Document;
				}

				if (selectedDocument == null) {
					Logger.Info($"Selected element not a document or a revision");
					return;
				}
				
				_modalFolderNavigationService.UpdateSelectedDocument(selectedDocument);
				SelectedDocument = selectedDocument;
					
				// Single-page documents skip the prompt and use page 1.
				if (selectedDocument.PageCount == 1) {
					_modalFolderNavigationService.UpdateSelectedPage(1);
				} else {
					var page = await ShowPagePromptTask(selectedDocument.PageCount);
					_modalFolderNavigationService.UpdateSelectedPage(page);
				}
			},
			canExecute: (item) => {
				// The revision currently shown in the viewer cannot be picked. Every item that is
				// not a CompareItemViewModel stays executable.
				var c = item as CompareItemViewModel;
				return !(c?.IsCurrentlyDisplayedRevision == true);
			}));

		/// <summary>
		/// Asks for a page until the answer is valid, recursing after each error alert. Cancelling
		/// (a null answer) yields page 1. With pageCount 5, entering "7" or "abc" shows the error
		/// and asks again, while "3" returns 3.
		/// </summary>
		private async Task<int> ShowPagePromptTask(int pageCount) {
			var pageEntered = await _asyncAlert.Prompt(
				title: Localize("hyperlink_page_title"),
				message: string.Format(Localize("hyperlink_page_values"), pageCount),
				positiveButton: Localize("ok"),
				negativeButton: Localize("cancel"),
				placeholder: Localize("hyperlink_page_placeholder"),
				prefilledValue: "1");

			if (pageEntered == null) {
				return 1;
			}

			if (int.TryParse(pageEntered, out var page)) {
				if (page >= 1 && page <= pageCount) {
					return page;
				}
			}
			
			await _asyncAlert.ShowSystem(Localize("hyperlink_page_error_title"), string.Format(Localize("hyperlink_page_error"), pageCount), Localize("ok"));
			return await ShowPagePromptTask(pageCount);
		}


		private IMvxCommand _compareCommand;
		/// <summary>
		/// Enabled only once a document has been chosen, which is why the SelectedDocument setter
		/// raises CanExecuteChanged.
		/// </summary>
		public IMvxCommand CompareCommand => _compareCommand ?? (_compareCommand = new MvxCommand((() => {
			Close(Context);
			_modalFolderNavigationService.SelectionComplete(true);
		}), () => SelectedDocument != null));

		private ICommand _backCommand;
		public ICommand BackCommand => _backCommand ?? (_backCommand = new MvxCommand(() => Close()));

		private string _searchQuery;
		public string SearchQuery {
			get { return _searchQuery; }
			set {
				// SetProperty returns true only when the value actually changed. Until ReadyAsync
				// has loaded _project, a new query is stored but not applied.
				if(SetProperty(ref _searchQuery, value) && _project != null) {
					Filter(_searchQuery).FireAndForget();
					_modalFolderNavigationService.UpdateSearchQuery(_searchQuery).FireAndForget();
				}
			}
		}

		public ObservableList<SelectableItemViewModel> Items => _items;

		public override void Prepare(global::Models.Navigation.LegacyNavigationModel parameter) {
			// Reads the anonymous-object parameters passed by SelectItemCommand, or by whoever
			// opened the first popover.
			CurrentDocument = parameter.Get("document", d => d.Deserialize<Document>());
			FolderId = parameter.Get("folderId", f => f.SafeToNullableGuid());
			CanSeeRevisionToggle = parameter.Get("canSeeToggle", ct => ct.SafeToBool());
			IsEntryPoint = parameter.Get("isEntryPoint", isEntry => isEntry.SafeToBool());
			
			if (IsEntryPoint) {
				// The entry point starts a new selection session, so it resets the shared query,
				// title, selected document and page before any nested level reads them.
				_modalFolderNavigationService.UpdateSearchQuery(string.Empty).FireAndForget();
				_modalFolderNavigationService.UpdateHyperlinkTitle(string.Empty);
				_modalFolderNavigationService.UpdateSelectedDocument(null);
				_modalFolderNavigationService.UpdateSelectedPage(1);
				
				_modalFolderNavigationService.NavigationComplete(false);
				
				// Only the entry point listens for the end of navigation. It then hides the
				// viewer's popover flag and disposes this subscription.
				_modalFolderNavigationService.GetAndObserveNavigationEnded()
					.Subscribe((ended) => {
						if (ended) {
							if (CallingViewModel != null) {
								CallingViewModel.IsCompareSelectionVisible = false;
							}
							
							_navigationDisposable.Dispose();
							_navigationDisposable.Clear();
						}
					}).DisposeWith(_navigationDisposable);
			}

			// Revision mode survives only on the entry point, only when the toggle is visible, and
			// only when the device is connected.
			if (!IsEntryPoint || !CanSeeRevisionToggle || !ConnectivityService.IsConnected) {
				IsRevisions = false;
			}
		}

		private bool _canSeeRevisionToggle;
		public bool CanSeeRevisionToggle {
			get => _canSeeRevisionToggle;
			set => SetProperty(ref _canSeeRevisionToggle, value);
		}

		private Project _project;

		private IList<SelectableDownloadableItemViewModel> _unfilteredProjectItems;

		private CompareItemViewModel[] _revisionList; 
		

		public override async Task ReadyAsync() {
			// _project must be loaded before any list is built, because GetItems sorts documents
			// by its DocumentOrderPatterns.
			_project = await _projectService.GetSimpleProject(CurrentDocument.ProjectId);
			
			if (IsRevisions)
				await RefreshRevisionList();
			else
				await RefreshProjectItems();
		}

		private Document CurrentDocument { get; set; }
		public Guid? FolderId { get; set; }

		private async Task RefreshProjectItems() {
			List<Document> documents = new List<Document>();
			List<Folder> folders = new List<Folder>();
			
			if (FolderId.HasValue) {
				// Online reads refresh from the server (the true argument), while offline mode
				// falls back to locally stored data.
				var folder = IsConnected ? await _folderService.GetFolder(FolderId.Value, true) : await _folderService.GetFolderForOffline(FolderId.Value);
				documents.AddRange(folder.Documents);
				folders.AddRange(folder.Folders);
			} else {
				var project = IsConnected ? await _projectService.GetProject(CurrentDocument.ProjectId, true) : await _projectService.GetOfflineModeProject(CurrentDocument.ProjectId);
				documents.AddRange(project.Documents);
				folders.AddRange(project.Folders);
			}

			var items = await GetItems(documents, folders, addPathToDocumentInfo: false);
			// The unfiltered snapshot is kept so that clearing the search restores the listing
			// without another fetch.
			_unfilteredProjectItems = items.ToArray();
			Filter(SearchQuery).FireAndForget();
		}

		/// <summary>
		/// Runs on the thread pool with a fresh cancellation token per call. An older search that
		/// finishes after a newer one started throws at ThrowIfCancellationRequested instead of
		/// overwriting the list. An empty query before any items are loaded returns without
		/// touching the list.
		/// </summary>
		Task Filter(string query) {
			return Task.Run(async () => {
				_searchDisposable.Disposable = new CancellationDisposable();
				var token = ((CancellationDisposable)_searchDisposable.Disposable).Token;

				IEnumerable<SelectableDownloadableItemViewModel> items;
				if (string.IsNullOrWhiteSpace(query)) {
					if (_unfilteredProjectItems == null) {
						return;
					}
					items = _unfilteredProjectItems;
				} else {
					// Searches the project from FolderId with empty version, tag and annotation
					// filters, restricted to downloaded documents while offline.
					var searchResults = await _searchService.SearchFolderTreeForDocuments(CurrentDocument.ProjectId, FolderId, null, query, new SelectableVersionItemViewModel[] { }, new SelectableTagItemViewModel[] { },
						new SelectableAnnotationItemViewModel[]{}, token, downloadedOnly: !IsConnected);
					token.ThrowIfCancellationRequested();
					// Search results are built with path info and tagged with the query. Plain
					// folder listings are built without path info.
					items = (await GetItems(searchResults.Documents.Select(d => d.Document), searchResults.Folders)).Do(i => i.SearchContext = query);
				}

				token.ThrowIfCancellationRequested();
				// Items is bound to the UI, so the list is replaced on the main thread.
				Dispatcher.ExecuteOnMainThreadAsync(() => RefreshList(items));
			});
		}


		private void RefreshList(IEnumerable<SelectableDownloadableItemViewModel> items) {

			if (Items.Any()) {
				Items.Clear();
			}

			var itemViewModels = items.ToArray();

			// Rebuilding the list re-marks the previously chosen document, matched by id among
			// document items, so a selection survives a new filter.
			if (SelectedDocument != null) {
				var selectedDocumentViewModel = itemViewModels.FirstOrDefault(x =>
					x.ItemType == ItemType.DOCUMENT && x.GetId() == SelectedDocument.Id);
				if (selectedDocumentViewModel != null) {
					selectedDocumentViewModel.Selected = true;
				}
			}
			
			Items.AddRange(itemViewModels);
		}

		async Task<IEnumerable<SelectableDownloadableItemViewModel>> GetItems(IEnumerable<Document> documents, IEnumerable<Folder> folders, bool addPathToDocumentInfo = true) {
			// Documents are ordered by the project's name patterns. Folders are ordered by
			// business-sortable name and placed before all documents.
			var documentItems = (await documents.SelectAsync(async d => addPathToDocumentInfo ? await DocumentItemViewModel.CreateDocumentItemViewModelWithPath(d) : DocumentItemViewModel.Create(d, StorageInfo.Empty)))
				.SortByPatternsAndName((d) => d.Document.Name, _project.DocumentOrderPatterns);

			var folderItems = folders.Select(f => FolderItemViewModel.Create(f)).OrderBy((f) => f.Folder.Name.AsSortableBusinessName()).Cast<SelectableDownloadableItemViewModel>();

			return folderItems.Concat(documentItems).ToList();
		}
		
		private async Task RefreshRevisionList() {
			// Revisions are fetched only on the first visit to revision mode. Later toggles reuse
			// the cached array, in which the shown document is flagged so it cannot be selected.
			if (_revisionList == null) {
				var selectableRevisions = await Task.Run(async () => {
					var currentDocumentId = CurrentDocument.Id;
					var revisions = await _documentService.GetRevisionsForDocument(currentDocumentId);
					return revisions.Select(doc => new CompareItemViewModel {
						Document = doc,
						RevisionName = DocumentHelper.GetDisplayableRevisionName(doc.RevisionName, true),
						IsCurrentlyDisplayedRevision = doc.Id == currentDocumentId
					}).ToArray();
				});
				
				_revisionList = selectableRevisions;
			}

			// The revision list replaces whatever listing was shown before.
			if (_items.Any()) {
				_items.Clear();
			}
			
			Items.AddRange(_revisionList);
		}
	}
}
