// LannoDor.Core/ViewModels/Viewer/HyperlinkPopupViewModel.cs
using System.Drawing;
using System.Reactive.Disposables;
using System.Windows.Input;
using Models.Navigation;
using MvvmCross.Commands;
using MvvmCross.Plugin.Messenger;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.Annotations;
using LannoDor.Client.Helpers;
using LannoDor.Core.DownloadCacheEx;
using LannoDor.Core.Entities;
using LannoDor.Core.Extensions;
using LannoDor.Core.Helpers;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Messages;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.Services;
using LannoDor.Core.ViewModels.Annotations;
using LannoDor.Core.ViewModels.Browse;
using LannoDor.Logging;
using Size = System.Drawing.Size;

namespace LannoDor.Core.ViewModels.Viewer;
/// <summary>
/// Popup view model for a link on a document page. It can hold either a parsed SmartLink or an
/// annotation Hyperlink. Every branch below checks SmartLink first, so when both are set the
/// SmartLink wins. Annotation links are either URLs or document targets.
/// </summary>
public class HyperlinkPopupViewModel : BaseViewModel, IHasCallingViewModel<DocumentViewerViewModel>
{
  private TileCollection _tiles;
  private bool _hasTiles;
  private bool _isDocumentOffline;
  private readonly IAnnotationService _annotationService;
  private readonly IDocumentService _documentService;
  private readonly IProjectService _projectService;
  private readonly IDocumentDownloadService _documentDownloadService;
  private readonly MatchCalloutsService _smartlinkService;
  private readonly ILannoDorFileDownloadCache _documentDownloadCache;
  private readonly IFileManager _fileManager;
  /// <summary>
  /// Multiplies the target page size in the DocumentItemViewModel setter: 1 on WPF, 2 elsewhere.
  /// For example, a 612x792 page becomes 1224x1584 off WPF.
  /// </summary>
  private readonly int _documentSizeRatio;
  private MvxSubscriptionToken _token;
  private MvxSubscriptionToken _updateToken;
  /// <summary>
  /// Each LoadTargetDocument call assigns a fresh CancellationDisposable here. The SerialDisposable
  /// disposes the previous one, which cancels its token, so an older load stops at its next
  /// ThrowIfCancellationRequested instead of overwriting newer results.
  /// </summary>
  private readonly SerialDisposable _loadDocumentDisposable = new();
  /// <summary>
  /// Holds the handle returned by OpenWith. Assigning a new handle disposes the old one, and
  /// Initialize ties this holder to Subscriptions.
  /// </summary>
  private readonly SerialDisposable _openWithDisposable = new();
  /// <summary>
  /// Read from the "navigateToEdit" parameter in Prepare and consumed once in ReadyAsync.
  /// </summary>
  private bool _navigateToEditImmediately;

  public TileCollection Tiles
  {
    get => _tiles;
    set => SetProperty(ref _tiles, value);
  }

  public bool HasTiles
  {
    get => _hasTiles;
    set => SetProperty(ref _hasTiles, value);
  }

  public bool IsDocumentOffline
  {
    get => _isDocumentOffline;
    set => SetProperty(ref _isDocumentOffline, value);
  }

  public HyperlinkPopupViewModel(
    IAnnotationService annotationService,
    IDocumentService documentService,
    IProjectService projectService,
    IDocumentDownloadService documentDownloadService,
    MatchCalloutsService smartlinkService,
    ILannoDorFileDownloadCache documentDownloadCache,
    IFileManager fileManager)
  {
    _annotationService = annotationService;
    _documentService = documentService;
    _projectService = projectService;
    _documentDownloadService = documentDownloadService;
    _smartlinkService = smartlinkService;
    _documentDownloadCache = documentDownloadCache;
    _fileManager = fileManager;
    _documentSizeRatio = DeviceInfo.IsWPF() ? 1 : 2;
  }

  /// <summary>
  /// Reads the navigation parameters and picks which update message to listen for. When
  /// parameter.Data is empty nothing is read, SmartLink stays null, and the HyperlinkUpdated branch
  /// is taken.
  /// </summary>
  public override void Prepare(LegacyNavigationModel parameter)
  {
    if (parameter.Data.Any())
    {
      SmartLink = parameter.Get("smartlink", sl => sl.Deserialize<ParsedHyperlink>());
      Logger.Info(SmartLink != null ? $"SmartLink Initlaized with Id: {SmartLink.Id}" : "SmartLink is null.");

      var hyperlinkAnnotationId = parameter.Get("hyperlinkAnnotationId", hl => hl.SafeToGuid());
      // SafeToGuid yields Guid.Empty for a missing id, and no annotation lookup is made in that
      // case.
      if (hyperlinkAnnotationId != Guid.Empty)
      {
        Hyperlink = _annotationService.FindAnnotation(hyperlinkAnnotationId);
      }

      Logger.Info(Hyperlink != null ? "Hyperlink Initlaized." : "Hyperlink is null.");

      CanEdit = parameter.Get("canEdit", ce => ce.SafeToBool());
      _navigateToEditImmediately = parameter.Get("navigateToEdit", nav => nav.SafeToBool());
    }

    Logger.Info("Subscribing to CloseAllPopups event.");
    _token = _messenger.Subscribe<CloseAllPopups>(_ =>
    {
      ClosePopupAndUnsubscribe();
    });

    // The message type is fixed by whether SmartLink is set at this moment.
    // ClosePopupAndUnsubscribe repeats the same test to pick the type to unsubscribe, so SmartLink
    // must not switch between null and non-null in between.
    if (SmartLink != null)
    {
      Logger.Info("Subscribing to SmartLinkUpdated event.");
      _updateToken = _messenger.Subscribe<SmartLinkUpdated>(m =>
      {
        // Only updates for the same link id are applied; the target document is then reloaded and
        // a toast is shown.
        if (m.UpdatedHyperlink.Id == SmartLink.Id)
        {
          SmartLink = m.UpdatedHyperlink;
          Logger.Info("Updating Smartlink with URL: " + PiiSanitizer.SanitizeUrl(m.UpdatedHyperlink.Url));
          LoadTargetDocument().FireAndForget();
          ShowSmartLinkUpdatedToast().FireAndForget();
        }
      });
    }
    else
    {
      Logger.Info("Subscribing to HyperlinkUpdated event.");
      _updateToken = _messenger.Subscribe<HyperlinkUpdated>(m =>
      {
        if (m.UpdatedHyperlink.Id == Hyperlink.Id)
        {
          Hyperlink = m.UpdatedHyperlink;
          Logger.Info("Updating Hyperlink with URL: " + PiiSanitizer.SanitizeUrl(m.UpdatedHyperlink.HyperlinkInfo.Url));
          // Only document links have a target to load; other types clear DocumentItemViewModel,
          // which also re-raises Title, CompareEnabled, HideFileIcon and OpenText.
          if (m.UpdatedHyperlink.HyperlinkInfo.Type == HyperlinkInfoType.Document)
          {
            LoadTargetDocument().FireAndForget();
          }
          else
          {
            DocumentItemViewModel = null;
          }

          ShowHyperlinkUpdatedToast().FireAndForget();
        }
      });
    }
  }

  /// <summary>
  /// The flag is cleared before Edit runs, so a later ReadyAsync does not open the editor a second
  /// time.
  /// </summary>
  public override async Task ReadyAsync()
  {
    await base.ReadyAsync();
    if (_navigateToEditImmediately)
    {
      _navigateToEditImmediately = false;
      Edit.Execute(null);
    }
  }

  public override async Task Initialize()
  {
    await base.Initialize();
    _openWithDisposable.DisposeWith(Subscriptions);
    // A link that cannot navigate loads nothing. The offline banner is turned off because the
    // popup shows the not-found title and description instead.
    if (!CanNavigate)
    {
      ShouldDisplayOfflineMessage = false;
      return;
    }
    
    Logger.Info("Initializing the Hyperlink Popup.");
    // URL hyperlinks need no document. Only document-type hyperlinks and every SmartLink load a
    // target.
    if (Hyperlink?.HyperlinkInfo.Type == HyperlinkInfoType.Document || SmartLink != null)
    {
      await LoadTargetDocument();
      Logger.Info("Hyperlink Popup Initialized.");
    }
  }

  /// <summary>
  /// IsEditing is cleared on every appearance because Edit sets it before opening a popover. On
  /// later appearances the bindings re-read Hyperlink and Title, and compare availability is
  /// re-evaluated.
  /// </summary>
  public override void ViewWillAppear(bool isFirstTime)
  {
    base.ViewWillAppear(isFirstTime);
    Logger.Info("Hyperlink Popup View Appearing.");
    IsEditing = false;
    if (!isFirstTime)
    {
      RaisePropertyChanged(() => Hyperlink);
      RaisePropertyChanged(() => Title);
      CompareCommand.RaiseCanExecuteChanged();
    }
  }

  /// <summary>
  /// Id string of the link being shown. It is the key passed to Close and to the edit popovers.
  /// </summary>
  public override string Context => SmartLink != null ? SmartLink.Id.ToString() : Hyperlink.Id.ToString();

  private void ClosePopupAndUnsubscribe()
  {
    Logger.Info("Unsubscribing to CloseAllPopups event.");
    _messenger.Unsubscribe<CloseAllPopups>(_token);
    if (SmartLink != null)
    {
      _messenger.Unsubscribe<SmartLinkUpdated>(_updateToken);
    }
    else
    {
      _messenger.Unsubscribe<HyperlinkUpdated>(_updateToken);
    }

    Logger.Info("Closing All Popups.");
    Close(Context);
  }

  private ICommand _closeCommand;
  private string _imageUrl;
  /// <summary>
  /// Created once on first access; closing also removes both messenger subscriptions.
  /// </summary>
  public override ICommand CloseCommand => _closeCommand ??= new MvxCommand(() => ClosePopupAndUnsubscribe());
  private ParsedHyperlink _smartLink;
  private AnnotationViewModel _hyperlink;
  private DocumentItemViewModel _documentItemViewModel;
  private Size _documentSize;
  private int _targetPage;
  private bool _shouldDisplayOfflineMessage;
  private bool _canEdit;
  private bool _showToast;
  private string _toastText;

  /// <summary>
  /// Resolves the target document, clamps the page, checks offline state, and picks a local or
  /// remote thumbnail. It then publishes DocumentItemViewModel and starts tiles and the hyperlink
  /// list in the background. The link must carry a target document id, because Nullable.Value
  /// throws InvalidOperationException otherwise.
  /// </summary>
  private async Task LoadTargetDocument()
  {
    Logger.Info("Loading Target Document for Popup.");
    var cancellationDisposable = new CancellationDisposable();
    _loadDocumentDisposable.Disposable = cancellationDisposable;
    var token = cancellationDisposable.Token;

    Logger.Info($"Getting DocumentId from {(SmartLink != null ? nameof(SmartLink) : nameof(Hyperlink))}");
    var documentId = SmartLink != null ? SmartLink.TargetDocumentId.Value : Hyperlink.HyperlinkTargetDocumentId.Value;
    Logger.Info($"Getting Document Info by DocumentId: {documentId} from DB.");
    var document = await _documentService.GetDocument(documentId);
    HasTiles = document.TilesSize > 0;

    Logger.Info($"Initializing TargetPage from {(SmartLink != null ? nameof(SmartLink) : nameof(Hyperlink))}");
    // A SmartLink always opens page 1. A hyperlink page past the end resets to 1: page 12 in a
    // 5-page document becomes 1. Only the upper bound is checked.
    TargetPage = SmartLink != null ? 1 : Hyperlink.HyperlinkInfo.TargetDocumentPage;
    Logger.Info($"TargetPage number is {TargetPage}");
    if (TargetPage > document.PageCount)
    {
      TargetPage = 1;
      Logger.Info($"Page number is {document.PageCount}, moving back to Page 1 and changing the TargetPage number to {TargetPage}");
    }

    Logger.Info($"Getting Storage Info from ProjectId: {document.ProjectId}");
    var storageInfo = await _projectService.GetStorageInfo(document.ProjectId);

    Logger.Info("Creating Document Item: DocumentItemViewModel");
    var documentItemViewModel = DocumentItemViewModel.Create(document, storageInfo: storageInfo);
    Logger.Info(documentItemViewModel != null ? "Document Model Created." : "Failed to Created Document Model.");
    // Lets the command re-run its CanNavigate check now that link state has been loaded.
    NavigateToHyperlink.RaiseCanExecuteChanged();
    Logger.Info($"Checking if Document is saved offline using Document Id: {document.Id}");
    var downloadedItem = await _documentDownloadService.GetDownloadItem(document.Id);
    // A document counts as offline only if a download item exists and all of its documents are
    // downloaded.
    IsDocumentOffline = downloadedItem != null && downloadedItem.AllDocumentsAreDownloaded;
    if (IsDocumentOffline)
    {
      Logger.Info("Document Offline. Getting Thumbnail.");
      ShouldDisplayOfflineMessage = false;
      // The "000" format pads to at least three digits: page 7 gives page_007_thumbnail.png and
      // page 1234 gives page_1234_thumbnail.png.
      ImageUrl = _documentDownloadService.GetFilePathFromArchive(documentItemViewModel.Document.Id, $"page_{TargetPage:000}_thumbnail.png");
      Logger.Info("Thumbnail ImageUrl: " + PiiSanitizer.SanitizeUrl(ImageUrl));
    }
    else
    {
      Logger.Info("Document not Offline. Getting Thumbnail URL.");
      // The offline banner appears only for a document that is not downloaded while there is no
      // connection.
      ShouldDisplayOfflineMessage = !IsConnected;
      ImageUrl = documentItemViewModel.GetThumbnailUrl(TargetPage, 0);
      Logger.Info("Thumbnail ImageUrl: " + PiiSanitizer.SanitizeUrl(ImageUrl));
    }

    // A superseded or closed load stops here, so it does not replace the DocumentItemViewModel
    // published by a newer load.
    token.ThrowIfCancellationRequested();
    // This must come after TargetPage is final, because the setter sizes DocumentSize from that
    // page. It must also come before InitHyperlinks, which reads _documentItemViewModel.Document.
    DocumentItemViewModel = documentItemViewModel;

    // Both tasks run unawaited on the thread pool and share the same token, so cancelling this
    // load stops them as well.
    LoadTiles(documentItemViewModel, token).FireAndForget();
    InitHyperlinks(token).FireAndForget();
  }

  /// <summary>
  /// Builds the tile collection for TargetPage off the UI thread. The token is checked before and
  /// after GetTiles so a cancelled load never assigns Tiles.
  /// </summary>
  private async Task LoadTiles(
    DocumentItemViewModel documentItemViewModel,
    CancellationToken token) =>
    await Task.Run(async () =>
    {
      token.ThrowIfCancellationRequested();
      Logger.Info("Creating Hyperlink Tile Collection.");
      var tiles = await TileHelpers.GetTiles(documentItemViewModel, _projectService, TargetPage);
      Logger.Info(tiles != null ? "Hyperlink Tile Collection created." : "Hyperlink Tile Collection creation failed.");
      token.ThrowIfCancellationRequested();
      Tiles = tiles;
    });

  /// <summary>
  /// Fetches the SmartLinks of the loaded document and keeps the navigable ones, wrapping each with
  /// the calling viewer. It replaces the contents of the existing list rather than the list
  /// instance, so bindings to that instance see the change.
  /// </summary>
  private async Task InitHyperlinks(CancellationToken token) =>
    await Task.Run(async () =>
    {
      Logger.Info("Creating Hyperlink List.");
      var hyperlinks = await _smartlinkService.GetSmartlinks(_documentItemViewModel.Document, token);
      Logger.Info(hyperlinks != null ? "Hyperlink List created." : "Hyperlink List creation failed.");
      token.ThrowIfCancellationRequested();

      Logger.Info("Filtering Hyperlinks which can be shown in Hyperlink Popup.");
      // ToArray evaluates the filter once, so the Count calls below do not re-run it.
      var viewModels = hyperlinks
        .Where(x => x.CanNavigate)
        .Select(x => new HyperlinkViewModel(x, CallingViewModel))
        .ToArray();
      Logger.Info(viewModels.Count() > 0 ? $"{viewModels.Count()} Hyperlinks can be shown." : " No Hyperlinks can be shown.");
      token.ThrowIfCancellationRequested();

      Logger.Info("Replacing Hyperlinks List with the Filtered List.");
      HyperlinkViewModels.ReplaceAll(viewModels);
      token.ThrowIfCancellationRequested();
    });

  private ObservableList<HyperlinkViewModel> _hyperlinkViewModels = new();
  public ObservableList<HyperlinkViewModel> HyperlinkViewModels
  {
    get => _hyperlinkViewModels;
    set => SetProperty(ref _hyperlinkViewModels, value);
  }

  /// <summary>
  /// A SmartLink decides for itself. Otherwise URL hyperlinks are always navigable and others defer
  /// to the annotation, which must then be non-null.
  /// </summary>
  public bool CanNavigate
  {
    get
    {
      if (SmartLink != null)
      {
        return SmartLink.CanNavigate;
      }

      return IsUrl || Hyperlink.CanNavigate;
    }
  }

  /// <summary>
  /// Picks one of four texts: SmartLink or hyperlink, each with and without edit rights.
  /// </summary>
  public string NotFoundDescription => SmartLink != null
    ? CanEdit ? Localize("smartlink_notfound_description") : Localize("smartlink_notfound_description_noedit")
    : CanEdit ? Localize("hyperlink_notfound_description") : Localize("hyperlink_notfound_description_noedit");

  /// <summary>
  /// A URL shows the raw stored Url, without the http prefix that Url adds. A document link shows
  /// sheet name and revision, which is null until the document loads. A link that cannot navigate
  /// shows a not-found title.
  /// </summary>
  public string Title
  {
    get
    {
      if (CanNavigate)
      {
        if (IsUrl)
        {
          return Hyperlink.HyperlinkInfo.Url;
        }

        return DocumentItemViewModel?.SheetNameAndRevision;
      }

      return SmartLink != null ? Localize("smartlink_notfound_title") : Localize("hyperlink_notfound_title");
    }
  }

  public string ImageUrl
  {
    get => _imageUrl;
    set => SetProperty(ref _imageUrl, value);
  }

  public ParsedHyperlink SmartLink
  {
    get => _smartLink;
    set
    {
      SetProperty(ref _smartLink, value);
      // CanNavigate is computed from SmartLink, so bindings must be told it changed.
      RaisePropertyChanged(() => CanNavigate);
    }
  }

  public AnnotationViewModel Hyperlink
  {
    get => _hyperlink;
    set
    {
      // CanNavigate, IsUrl and Url are all computed from Hyperlink, so each is raised here.
      SetProperty(ref _hyperlink, value);
      RaisePropertyChanged(() => CanNavigate);
      RaisePropertyChanged(() => IsUrl);
      RaisePropertyChanged(() => Url);
    }
  }

  public DocumentItemViewModel DocumentItemViewModel
  {
    get => _documentItemViewModel;
    set
    {
      // Title, CompareEnabled, HideFileIcon and OpenText depend on this value and are raised
      // together.
      SetProperty(ref _documentItemViewModel, value);
      RaisePropertyChanged(() => Title);
      RaisePropertyChanged(() => CompareEnabled);
      RaisePropertyChanged(() => HideFileIcon);
      RaisePropertyChanged(() => OpenText);
      if (value?.Document != null)
      {
        // The casts truncate before multiplying: a width of 612.7 becomes 612, then 1224 at ratio
        // 2. Setting null leaves DocumentSize unchanged.
        var titleBlockSize = value.Document.GetDocumentSizeForPage(TargetPage);
        DocumentSize = new Size(
          (int)titleBlockSize.Width * _documentSizeRatio,
          (int)titleBlockSize.Height * _documentSizeRatio);
      }
    }
  }

  public Size DocumentSize
  {
    get => _documentSize;
    set => SetProperty(ref _documentSize, value);
  }

  public int TargetPage
  {
    get => _targetPage;
    set => SetProperty(ref _targetPage, value);
  }

  public bool ShouldDisplayOfflineMessage
  {
    get => _shouldDisplayOfflineMessage;
    set => SetProperty(ref _shouldDisplayOfflineMessage, value);
  }

  public bool CanEdit
  {
    get => _canEdit;
    set => SetProperty(ref _canEdit, value);
  }

  public bool ShowToast
  {
    get => _showToast;
    set => SetProperty(ref _showToast, value);
  }

  public string ToastText
  {
    get => _toastText;
    set => SetProperty(ref _toastText, value);
  }

  private ICommand _edit;
  /// <summary>
  /// URL SmartLinks cannot be edited, and SmartLink edits need a connection; annotation hyperlinks
  /// go straight to their editor. IsEditing is set before the popover opens and cleared again in
  /// ViewWillAppear.
  /// </summary>
  public ICommand Edit => _edit ??= new MvxCommand(() =>
  {
    if (SmartLink != null)
    {
      if (SmartLink.HyperlinkType == HyperlinkType.Url)
      {
        AsyncAlert.ShowSystem(Localize("error"), Localize("cannot_edit_smartlink_url_message"), Localize("ok"));
        return;
      }

      if (!IsConnected)
      {
        AsyncAlert.ShowSystem(Localize("error"), Localize("edit_hyperlink_no_connection"), Localize("ok"));
        return;
      }

      IsEditing = true;
      this.ShowInPopoverViewModel<EditSmartLinkViewModel>(Context, SmartLink.Serialize());
      return;
    }

    IsEditing = true;
    this.ShowInPopoverViewModel<EditHyperlinkViewModel>(Context, (true, Hyperlink.Id.ToString()));
  });

  private IMvxCommand _navigateToHyperlink;
  /// <summary>
  /// Handles three cases in order. A document the viewer cannot show is opened with an external
  /// app. A URL hyperlink goes to the browser. Any other loaded document opens in the calling
  /// viewer at TargetPage.
  /// </summary>
  public IMvxCommand NavigateToHyperlink => _navigateToHyperlink ??= new MvxAsyncCommand<object>(
  async (sender) =>
  {
    if (DocumentItemViewModel?.IsViewerSupported == false)
    {
      var filePath = string.Empty;
      // Downloaded documents open from their local path. Others go to a per-document temp
      // share-cache folder under their original file name; a file already there is reused without
      // downloading again.
      if (DocumentItemViewModel.IsDownloaded)
      {
        filePath = _documentDownloadService.GetFilePath(DocumentItemViewModel.Document);
      }
      else
      {
        var docCacheFolderName = _documentDownloadCache.GetShareCacheTempFileName(DocumentItemViewModel.Document.Id.ToString());
        if (!Directory.Exists(docCacheFolderName))
        {
          Directory.CreateDirectory(docCacheFolderName);
        }

        filePath = Path.Combine(docCacheFolderName, DocumentItemViewModel.Document.OriginalFileName);

        if (!File.Exists(filePath))
        {
          using var p = Progress(true, true);
          // Download failures are caught and logged by Safe. Any partial file is removed and
          // nothing is opened.
          await _documentService.DownloadDocument(DocumentItemViewModel.Document, filePath)
            .Safe($"Unable to download document {DocumentItemViewModel.Document.Id}", _ =>
            {
              File.Delete(filePath);
              filePath = string.Empty;
            });
        }
      }

      // An empty path means the download failed, so nothing is opened.
      if (string.IsNullOrEmpty(filePath))
        return;

      // Assigning here disposes any previous OpenWith handle.
      _openWithDisposable.Disposable = _fileManager.OpenWith(filePath, sender);
    }
    else if (Hyperlink?.HyperlinkInfo.Type == HyperlinkInfoType.Url)
    {
      if (Hyperlink.HyperlinkInfo.Url != null)
      {
        DeviceInfo.OpenUrl(Url);
      }
    }
    else if (CallingViewModel != null && DocumentItemViewModel != null)
    {
      // Not awaited; the calling viewer loads the target document at TargetPage.
      CallingViewModel
        .LoadDocument(DocumentItemViewModel.Document.Id, TargetPage)
        .FireAndForget();
    }
  }, _ => CanNavigate);

  private IMvxCommand _compareCommand;
  public IMvxCommand CompareCommand => _compareCommand ??= new MvxCommand(
    () =>
    {
      if (DocumentItemViewModel != null)
      {
        // The compare view puts the calling viewer's current document and page on the left and
        // this target at TargetPage on the right, side by side. Close-all-popups prevention is
        // flagged on both the calling viewer and the navigation model.
        CallingViewModel.PreventCloseAllPopups = true;
        this.ShowViewModel<ComparerViewViewModel, ComparerViewNavModel>(
          new ComparerViewNavModel
          {
            LeftDocument = CallingViewModel.DocumentItemViewModel.Document,
            LeftPage = CallingViewModel.CurrentPage,
            RightDocument = DocumentItemViewModel.Document,
            RightPage = TargetPage,
            IsSideBySide = true,
            PreventCloseAllPopUps = true
          });
      }
    },
    () => CanCompare());

  /// <summary>
  /// Only URL hyperlinks are excluded. ViewWillAppear re-raises the check so the button tracks
  /// edits.
  /// </summary>
  private bool CanCompare() => !IsUrl;

  private ICommand _hideOfflineMessage;
  public ICommand HideOfflineMessage => _hideOfflineMessage ??= new MvxCommand(() =>
  {
    ShouldDisplayOfflineMessage = false;
  });

  public DocumentViewerViewModel CallingViewModel { get; set; }

  /// <summary>
  /// Shows the SmartLink toast text and hides the toast again after two seconds.
  /// </summary>
  private async Task ShowSmartLinkUpdatedToast()
  {
    Logger.Info("SmartLink Updated");
    ToastText = Localize("smartlink_updated");
    ShowToast = true;
    await Task.Delay(TimeSpan.FromSeconds(2));
    ShowToast = false;
  }

  /// <summary>
  /// Same two-second toast, with the hyperlink text.
  /// </summary>
  private async Task ShowHyperlinkUpdatedToast()
  {
    Logger.Info("Hyperlink Updated");
    ToastText = Localize("hyperlink_updated");
    ShowToast = true;
    await Task.Delay(TimeSpan.FromSeconds(2));
    ShowToast = false;
  }

  public override void ViewWillDisappear()
  {
    // Setting null disposes the current CancellationDisposable, so an in-flight load and its
    // background tasks stop before assigning results.
    _loadDocumentDisposable.Disposable = null;
    base.ViewWillDisappear();
  }

  /// <summary>
  /// Null-safe: false whenever there is no hyperlink or no hyperlink info, which includes every
  /// SmartLink-only popup.
  /// </summary>
  public bool IsUrl => Hyperlink?.HyperlinkInfo?.Type == HyperlinkInfoType.Url;

  public string Url
  {
    get
    {
      var url = Hyperlink?.HyperlinkInfo?.Url;
      if (!string.IsNullOrEmpty(url)
        && !url.StartsWith("http://", StringComparison.CurrentCultureIgnoreCase)
        && !url.StartsWith("https://", StringComparison.CurrentCultureIgnoreCase))
      {
        url = "http://" + url;
      }

      return url;
    }
  }

  private bool _isEditing;
  public bool IsEditing
  {
    get => _isEditing;
    set => SetProperty(ref _isEditing, value);
  }

  /// <summary>
  /// Comparing needs a loaded document the viewer supports and a device that is not a phone.
  /// </summary>
  public bool CompareEnabled => DocumentItemViewModel is { IsViewerSupported: true }
    && DeviceInfo.FormFactor != FormFactor.Phone;

  /// <summary>
  /// The file icon shows only for a loaded document the viewer cannot display, on a non-URL link,
  /// while connected. A null DocumentItemViewModel hides it.
  /// </summary>
  public bool HideFileIcon => DocumentItemViewModel?.IsViewerSupported != false
    || IsUrl
    || !ConnectivityService.IsConnected;

  /// <summary>
  /// Viewer-supported documents get the popup button text; all other cases, including no document,
  /// get the open-with text.
  /// </summary>
  public string OpenText => DocumentItemViewModel is { IsViewerSupported: true }
    ? Localize("hyperlink_popup_button")
    : Localize("file_open_with");
}
