/*
 * Shows the project's photos filtered by a list source (one document, a folder with its
 * subfolders, or the whole project), and supports selecting, deleting and sharing them as a zip.
 * Prepare reads the navigation parameters and picks the starting source. Initialize loads the
 * photos and the folder's document ids in parallel, then builds the filtered list. A subscription
 * to PhotoService.PhotoViewModels copies later additions and removals into that list. Selection
 * changes from every item are merged and throttled, then used to refresh the selection count shown
 * in CurrentContextInfo.
 */
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows.Input;
using Models.Navigation;
using MvvmCross.Plugin.Messenger;
using LannoDor.Client;
using LannoDor.Client.Entities;
using LannoDor.Core.DownloadCacheEx;
using LannoDor.Core.Extensions;
using LannoDor.Core.Helpers;
using LannoDor.Core.Messages;
using LannoDor.Core.Services;
using LannoDor.Core.Services.Entities;
using LannoDor.Core.ViewModels.PhotosExplorer.Popovers;
using LannoDor.Core.ViewModels.Viewer.Popovers;
using LannoDor.Logging;

namespace LannoDor.Core.ViewModels.PhotosExplorer;

public class PhotosExplorerViewModel : BasePhotoViewModel
{
	private ObservableList<SelectablePhotoViewModel> _photos;

	private ContextInfo? _currentContextInfo;

	private bool _selectAllToggleValue;

	private ICommand? _deletePhotos;

	private Guid? _documentId;

	private string _documentName;

	private Guid[] _documentIds;

	private Guid? _folderId;

	private string _folderName;

	private Guid _projectId;

	private BrowseListSource _listSource;

	private readonly PhotoService _photoService;

	private readonly ProjectService _projectService;

	private readonly DocumentService _documentService;

	private readonly ILannoDorFileDownloadCache _fileDownloadCacheService;

	private MvxSubscriptionToken _closeAllToken;

	public string PhotosTitle
	{
		get
		{
			// For an unmatched source the title is only the count suffix. For example, a folder
			// source with 12 photos gives the formatted folder title followed by " (12)".
			var text = string.Empty;
			switch (_listSource)
			{
				case BrowseListSource.Document:
					text = string.Format(Localize("photos_document_title"), _documentName);
					break;
				case BrowseListSource.Folder:
					text = string.Format(Localize("photos_folder_title"), _folderName);
					break;
				case BrowseListSource.Project:
					text = Localize("photos_project_title");
					break;
			}
			return text + $" ({Photos?.Count ?? 0})";
		}
	}

	public override ObservableList<SelectablePhotoViewModel> Photos => _photos;

	public ContextInfo? CurrentContextInfo
	{
		get
		{
			return _currentContextInfo;
		}
		set
		{
			SetProperty(ref _currentContextInfo, value, "CurrentContextInfo");
		}
	}

	public bool SelectAllToggleValue
	{
		get
		{
			return _selectAllToggleValue;
		}
		set
		{
			// SetProperty returns false when the value is unchanged, so the event is raised by
			// hand to make bound toggles re-read the value anyway.
			if (!SetProperty(ref _selectAllToggleValue, value, "SelectAllToggleValue"))
			{
				RaisePropertyChanged("SelectAllToggleValue");
			}
		}
	}

	public bool SelectedAll => Photos?.All((SelectablePhotoViewModel x) => x.Selected) ?? false;

	public override bool UserCanModify => true;

	public override ICommand SelectPhotos => throw new NotSupportedException();

	public override ICommand TakePhotos => throw new NotSupportedException();

	public override ICommand AddPhotos => throw new NotSupportedException();

	public override ICommand DeletePhotos => _deletePhotos ?? (_deletePhotos = CommandFactory.CreateAsyncCommand(InternalDeletePhotos));

	public ICommand SelectAllCommand { get; private set; }

	public ICommand UnSelectAllCommand { get; private set; }

	public ICommand ShareCommand { get; private set; }

	public ICommand TogglePhotoSourceFilterCommand { get; private set; }

	public ICommand SelectListSourceCommand { get; private set; }

	public bool IsInDocumentViewer => _documentId.HasValue;

	public bool CanExecuteTogglePhotoSourceFilter
	{
		get
		{
			// Returns true only when the view was opened with a document id or a folder id and
			// select mode is off.
			if (!IsInDocumentViewer && !IsNotInRootFolder)
			{
				return false;
			}
			if (!IsSelectMode)
			{
				return true;
			}
			return false;
		}
	}

	public CancellationToken CancellationToken { get; }

	private bool IsDocumentListSource => _listSource == BrowseListSource.Document;

	private bool IsFolderListSource => _listSource == BrowseListSource.Folder;

	private bool IsProjectListSource => _listSource == BrowseListSource.Project;

	private bool IsNotInRootFolder => _folderId.HasValue;

	private readonly SerialDisposable _itemsSelectedChangedSubcription = new SerialDisposable();

	public PhotosExplorerViewModel(PhotoService photoService, ProjectService projectService, DocumentService documentService, ILannoDorFileDownloadCache fileDownloadCacheService)
		: base(photoService)
	{
		_photoService = photoService;
		_projectService = projectService;
		_documentService = documentService;
		_fileDownloadCacheService = fileDownloadCacheService;
		_itemsSelectedChangedSubcription.DisposeWith(Subscriptions);
		// The source is cancelled and disposed together with Subscriptions, so CancellationToken
		// is signalled when the view model is torn down.
		var cancellationTokenSource = new CancellationTokenSource();
		CancellationToken = cancellationTokenSource.Token;
		Disposable.Create(delegate
		{
			cancellationTokenSource.Cancel();
			cancellationTokenSource.Dispose();
		}).DisposeWith(Subscriptions);
	}

	public override void Prepare(LegacyNavigationModel parameter)
	{
		_projectId = parameter.Get("projectId", (string id) => id.SafeToGuid());
		// The sync is started without being awaited, so Prepare returns before it finishes.
		_photoService.SyncDown(_projectId).FireAndForget();
		_documentId = parameter.Get("documentId", (string id) => id.SafeToNullableGuid());
		_folderId = parameter.Get("folderId", (string id) => id.SafeToNullableGuid());
		// When both ids are given, the document id wins. The folder name is still read whenever a
		// folder id exists, so the user can later switch to the folder source.
		if (_documentId.HasValue)
		{
			_documentName = parameter.Get("documentName");
			_listSource = BrowseListSource.Document;
		}
		else if (_folderId.HasValue)
		{
			_listSource = BrowseListSource.Folder;
		}
		else
		{
			_listSource = BrowseListSource.Project;
		}
		if (_folderId.HasValue)
		{
			_folderName = parameter.Get("folderName");
		}
	}

	protected override void InitCommands()
	{
		base.InitCommands();
		SelectAllCommand = CommandFactory.CreateCommand(delegate
		{
			SelectAll(selected: true);
		});
		UnSelectAllCommand = CommandFactory.CreateCommand(delegate
		{
			SelectAll(selected: false);
		});
		ShareCommand = CommandFactory.CreateAsyncCommand<object>((object p) => Share(p));
		TogglePhotoSourceFilterCommand = CommandFactory.CreateCommand<object>(ShowPhotoSourceFilter, (object _) => CanExecuteTogglePhotoSourceFilter);
		SelectListSourceCommand = CommandFactory.CreateCommand<BrowseListSource>(SelectListSource);
	}

	public override async Task Initialize()
	{
		await base.Initialize();
		using (Progress(showOverlay: true))
		{
			// Both loads run concurrently, and the list is built only after both finish, because
			// the folder filter needs _documentIds.
			Task initPhotoTask = PhotoService.InitPhotosForExplorerView(_projectId);
			Task initDocumentIdsTask = InitFolderDocuments();
			Task[] tasks = new Task[2] { initPhotoTask, initDocumentIdsTask };
			await Task.WhenAll(tasks);
			// Additions and removals in the shared collection are forwarded into the filtered list
			// for the rest of the view model's life.
			this.SubscribeWithPersistence(Observable.FromEventPattern<NotifyCollectionChangedEventHandler, NotifyCollectionChangedEventArgs>((NotifyCollectionChangedEventHandler h) => PhotoService.PhotoViewModels.CollectionChanged += h, (NotifyCollectionChangedEventHandler h) => PhotoService.PhotoViewModels.CollectionChanged -= h), delegate(EventPattern<NotifyCollectionChangedEventArgs> obj)
			{
				OnPhotosSourceCollectionChanged(obj.EventArgs);
			});
			RefreshItems();
		}
	}

	public override void Start()
	{
		base.Start();
		_closeAllToken = _messenger.SubscribeOnMainThread<CloseAllModals>((CloseAllModals _) =>
		{
			// Any CloseAllModals message closes this view. The subscription is removed when
			// Subscriptions is disposed.
			Close(null);
		});
		Disposable.Create(delegate
		{
			_messenger.Unsubscribe<CloseAllModals>(_closeAllToken);
		}).DisposeWith(Subscriptions);
	}

	private void RefreshItems()
	{
		// Builds a new filtered snapshot in place of the old list, then re-subscribes to selection
		// changes of the new items before notifying bindings.
		_photos = GetPhotos();
		UpdateItemsSelectedChangedSubscription();
		this.SubscribeWithPersistence(Observable.FromEventPattern<NotifyCollectionChangedEventHandler, NotifyCollectionChangedEventArgs>((NotifyCollectionChangedEventHandler h) => PhotoService.PhotoViewModels.CollectionChanged += h, (NotifyCollectionChangedEventHandler h) => PhotoService.PhotoViewModels.CollectionChanged -= h), delegate
		{
			RaisePropertyChanged("PhotosTitle");
		});
		RaisePropertyChanged("Photos");
		RaisePropertyChanged("PhotosTitle");
	}

	private void UpdateItemsSelectedChangedSubscription()
	{
		// Covers every item currently in Photos. It is rebuilt after inserts so that new items are
		// included, and it is held by _itemsSelectedChangedSubcription.
		SubscribeToSelectedChanged(Photos.Select((SelectablePhotoViewModel x) => x.SelectedChanged()), delegate
		{
			UpdateContextInfo();
		}).DisposeWith(_itemsSelectedChangedSubcription);
	}

	private ObservableList<SelectablePhotoViewModel> GetPhotos()
	{
		SelectablePhotoViewModel[] source = ApplyFilters(_photoService.PhotoViewModels);
		return new ObservableList<SelectablePhotoViewModel>(source);
	}

	private async Task InitFolderDocuments()
	{
		if (!_folderId.HasValue)
		{
			// An empty array, not null, keeps the Contains check in ApplyFilters valid when the
			// folder source is used without a folder.
			_documentIds = new Guid[0];
			return;
		}
		IEnumerable<Document> documents = await _documentService.GetFolderAndSubFolderDocuments(_projectId, _folderId.Value);
		_documentIds = documents.Safe().Select((Document d) => d.Id).ToArray();
	}

	/// <summary>
	/// For the document source, keeps photos whose DocumentId equals _documentId. For the folder
	/// source, keeps photos that have a document in _documentIds. The project source keeps
	/// everything. For example, a folder holding documents A and B keeps photos of A and B and
	/// drops photos with no document.
	/// </summary>
	private SelectablePhotoViewModel[] ApplyFilters(IEnumerable<SelectablePhotoViewModel> photos)
	{
		SelectablePhotoViewModel[] array = photos.ToArray();
		if (IsDocumentListSource)
		{
			array = array.Where((SelectablePhotoViewModel p) => p.DocumentId == _documentId).ToArray();
		}
		else if (IsFolderListSource && _folderId.HasValue)
		{
			array = array.Where((SelectablePhotoViewModel p) => p.DocumentId.HasValue && _documentIds.Contains(p.DocumentId.Value)).ToArray();
		}
		return array;
	}

	private void OnPhotosSourceCollectionChanged(NotifyCollectionChangedEventArgs e)
	{
		// New items pass through the same filter and are inserted by TakenOn, newest first.
		// Removed items are taken out without filtering, since items that were never added simply
		// are not found.
		if (e.NewItems != null)
		{
			IEnumerable<SelectablePhotoViewModel> itemsToAdd = e.NewItems.OfType<SelectablePhotoViewModel>();
			SelectablePhotoViewModel[] source = ApplyFilters(itemsToAdd);
			Photos.InsertRangeSorted(source, (SelectablePhotoViewModel p) => p.TakenOn, isDesc: true);
			UpdateItemsSelectedChangedSubscription();
		}
		if (e.OldItems != null)
		{
			Photos.RemoveRange(e.OldItems.OfType<SelectablePhotoViewModel>());
		}
	}

	protected override void ShowPhotoFullScreen(SelectablePhotoViewModel photo, bool canAnnotatePhoto = false)
	{
		base.PhotoService.CurrentPhoto = photo;
		ShowPhotoFullScreenViewModel(new FullScreenPhotoNavModel
		{
			CanAnnotatePhoto = canAnnotatePhoto,
			IsInAnnotation = false,
			IsInPhotoExplorer = true
		});
	}

	private void ShowPhotoSourceFilter(object originatingView)
	{
		ShowPopoverViewModel<PhotosSourceFilterViewModel>(originatingView, new
		{
			DocumentName = _documentName,
			FolderName = _folderName
		});
	}

	/// <summary>
	/// Choosing the current source does nothing. Any other source rebuilds the list and clears the
	/// previous selection state by replacing the items.
	/// </summary>
	private void SelectListSource(BrowseListSource listSource)
	{
		if (_listSource == listSource)
		{
			return;
		}
		_listSource = listSource;
		RefreshItems();
	}

	private void UpdateContextInfo()
	{
		// For example, 3 selected photos picks the plural form for 3 and formats it with 3.
		int selectedPhotoCount = Photos.Count((SelectablePhotoViewModel x) => x.Selected);
		CurrentContextInfo = new ContextInfo(string.Format(LocalizePlural("multiselection_x_photo_selected", selectedPhotoCount), selectedPhotoCount));
		RaisePropertyChanged(() => SelectedAll);
	}

	protected override void OnActivateSelectMode()
	{
		base.OnActivateSelectMode();
		// Entering select mode starts with every visible photo selected.
		SelectAll(selected: true);
	}

	private void SelectAll(bool selected)
	{
		foreach (SelectablePhotoViewModel photo in Photos)
		{
			// Each setter fires that photo's SelectedChanged, and the throttle collapses these
			// into one context update.
			photo.Selected = selected;
		}
		SelectAllToggleValue = selected;
	}

	private async Task InternalDeletePhotos()
	{
		SelectablePhotoViewModel[] photosToRemove = GetSelectedPhotos();
		if (!photosToRemove.None())
		{
			string nbPhotosString = string.Format(LocalizePlural("x_photo", photosToRemove.Length), photosToRemove.Length);
			string message = string.Format(Localize("delete_photo_confirmation"), nbPhotosString);
			if (await AsyncAlert.ShowSystem(Localize("delete_photo_title"), message, Localize("yes"), Localize("no")))
			{
				// Cancel runs before deleting. Only photos with CanDelete are sent to the service.
				// If any selected photo lacked permission, a second alert follows. For example, 5
				// selected with 2 not deletable sends 3 ids and then shows the permission message.
				Cancel.Execute();
				using (Progress(showOverlay: true))
				{
					await PhotoService.DeletePhotos((from p in photosToRemove
						where p.CanDelete
						select p.Id).ToArray());
				}
				if (photosToRemove.Where((SelectablePhotoViewModel p) => !p.CanDelete).Any())
				{
					await AsyncAlert.ShowSystem(Localize("photos_delete_permission_title"), Localize("photos_delete_permission_message"), Localize("ok"), Actions.Null);
				}
			}
		}
	}

	private async Task Share(object originatingView)
	{
		// A concurrent bag is used because the per-photo delegate below may run concurrently.
		ConcurrentBag<ZipFileEntry> photosToShareLocalImagePaths = new ConcurrentBag<ZipFileEntry>();
		string shareName = string.Empty;
		string zipPath = string.Empty;
		using (Progress(showOverlay: true))
		{
			SelectablePhotoViewModel[] photosToShare = GetSelectedPhotos();
			if (photosToShare.Length == 0)
			{
				return;
			}
			await photosToShare.ForEachAsync(4, async delegate(SelectablePhotoViewModel photo)
			{
				// An existing local path is used directly. Otherwise the download cache resolves a
				// file, and a photo that yields no path is left out of the zip.
				if (!string.IsNullOrEmpty(photo.LocalImagePath))
				{
					photosToShareLocalImagePaths.Add(new ZipFileEntry(photo.LocalImagePath, photo.ToZipFileEntryName()));
				}
				else
				{
					string localPhotoUrl = await GetLocalPhotoUrl(photo);
					if (!string.IsNullOrEmpty(localPhotoUrl))
					{
						photosToShareLocalImagePaths.Add(new ZipFileEntry(localPhotoUrl, photo.ToZipFileEntryName()));
					}
				}
			});
			// If no photo could be resolved, an alert is shown and no zip is built.
			if (photosToShareLocalImagePaths.Count() == 0)
			{
				await AsyncAlert.ShowSystem(Localize("share"), Localize("photos_share_no_photos"), Localize("ok"));
				return;
			}
			shareName = await GetShareName();
			zipPath = _fileDownloadCacheService.GetShareCacheTempFileName("LannoDor-Photos.zip");
			ArchiveHelpers.BuildZipFile(zipPath, photosToShareLocalImagePaths.ToArray());
		}
		// The popover opens after the progress scope ends, so the overlay is gone first. Its
		// callback runs Cancel.
		ShowShareFilePopoverViewModel(originatingView, zipPath, shareName, FileType.Zip, delegate
		{
			Cancel.Execute();
		});
	}

	private async Task<string> GetLocalPhotoUrl(SelectablePhotoViewModel photo)
	{
		try
		{
			// Errors are logged and turned into null, so one failing photo does not abort the
			// whole share.
			return await _fileDownloadCacheService.RequestLocalFilePathAsync(photo.Url);
		}
		catch (Exception ex)
		{
			Logger.Error(ex, "Unable to get local file path for photo {0}", photo.Url);
			return null;
		}
	}

	private async Task<string> GetShareName()
	{
		// The document and folder sources use their stored names, and the project source fetches
		// the project name. Any other value falls back to the zip file name.
		switch (_listSource)
		{
			case BrowseListSource.Document:
				return _documentName;
			case BrowseListSource.Folder:
				return _folderName;
			case BrowseListSource.Project:
			{
				Project project = await _projectService.GetSimpleProject(_projectId);
				return project.Name;
			}
			default:
				return "LannoDor-Photos.zip";
		}
	}

	private SelectablePhotoViewModel[] GetSelectedPhotos()
	{
		return Photos.Where((SelectablePhotoViewModel vm) => vm.Selected).ToArray();
	}

	private IDisposable SubscribeToSelectedChanged(IEnumerable<IObservable<Unit>> changes, Action<Unit> action)
	{
		// All per-item streams are merged, and Throttle emits only after 200 ms without changes.
		// Selecting 100 photos at once therefore triggers a single update. Results are marshalled
		// to the SynchronizationContext captured at subscribe time, and errors are logged.
		return changes.Merge().Throttle(TimeSpan.FromMilliseconds(200.0))
			.ObserveOn(SynchronizationContext.Current).Subscribe(action, delegate(Exception ex)
		{
			ex.LogException();
		});
	}
}
