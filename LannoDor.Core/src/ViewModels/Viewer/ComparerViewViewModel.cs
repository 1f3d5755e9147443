/*
 * View model for a screen that shows two document pages, left and right, either side by side or
 * overlaid, so they can be compared. Prepare stores the starting mode and starts LoadDocuments in
 * the background. LoadDocuments sets the page sizes and tile flags, checks for offline downloads,
 * and then builds each side's document item, image source and tiles in parallel. Scale and
 * position properties copy their value to the other side whenever locked mode is on or the view is
 * not side by side, so one gesture moves both pages. Tile loading shows or hides a loading
 * overlay, commands handle align mode, locking, colours, flipping and sharing through popovers,
 * and lifecycle calls are passed on to a nested SimpleLayersViewModel.
 */
using Diacritics.Extensions;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows.Input;
using Models.Navigation;
using MvvmCross;
using MvvmCross.Commands;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.Annotations;
using LannoDor.Core.Extensions;
using LannoDor.Core.Helpers;
using LannoDor.Core.Messages;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.Services;
using LannoDor.Core.Services.Entities;
using LannoDor.Core.ViewModels.Browse;
using LannoDor.Core.ViewModels.Viewer.Popovers;
using LannoDor.Logging;

namespace LannoDor.Core.ViewModels.Viewer
{
    /// <summary>
    /// PreventCloseAllPopups fulfils IPreventCloseAllPopups and is copied from the navigation model
    /// in Prepare.
    /// </summary>
    public class ComparerViewViewModel : BaseViewModel<ComparerViewNavModel>, IPreventCloseAllPopups
    {
        private DocumentItemViewModel _leftDocument;
        private string _leftImageUrl;
        private DocumentItemViewModel _rightDocument;
        private bool _rightHasTiles;
        private bool _leftHasTiles;
        private string _rightImageUrl;
        private TileCollection _leftTiles;
        private TileCollection _rightTiles;
        private bool _isSideBySide;
        private bool _isTileLoading;
        private bool _isLeftManipulating;
        private bool _isRightManipulating;
        private bool _isLockedMode;
        private double _leftScale;
        private double _rightScale;
        private double _posXLeft;
        private double _posYLeft;
        private double _posXRight;
        private double _posYRight;
        private double _leftMinimumScale;
        private double _rightMinimumScale;
        private int _leftZoom;
        private double _leftHeight;
        private double _leftWidth;
        private double _rightHeight;
        private double _rightWidth;
        private readonly IAsyncAlert _asyncAlert;
        private readonly ProjectBrowseService _projectBrowseService;
        private readonly ProjectService _projectService;
        private readonly DocumentDownloadService _documentDownloadService;
        private bool _isAlignMode;
        private bool _isLeftDocumentOffline;
        private bool _isRightDocumentOffline;
        private ICommand _toggleAlignMode;
        private IMvxCommand _toggleMode;
        private IMvxCommand _zoomInLeft;
        private IMvxCommand _zoomOutLeft;
        private ICommand _toggleLockedMode;
        private ICommand _selectForegroundPlanColor;
        private bool _isFlipped;
        private ICommand _toggleFlippedState;
        private ICommand _selectBackgroundPlanColor;
        private bool _isSharePopupVisible;
        private ICommand _share;
        private ICommand _hideOfflineMessage;
        private bool _shouldDisplayOfflineMessage = false;
        private bool _isCancelRequested;
        private ICommand _positiveCommand;
        private ICommand _negativeCommand;

        public bool PreventCloseAllPopups { get; set; }

        private SimpleLayersViewModel _simpleLayersViewModel = new SimpleLayersViewModel();
        public SimpleLayersViewModel SimpleLayersViewModel
        {
            get => _simpleLayersViewModel;
            set => SetProperty(ref _simpleLayersViewModel, value);
        }

        public DocumentItemViewModel LeftDocument
        {
            get => _leftDocument;
            set => SetProperty(ref _leftDocument, value);
        }

        public string LeftImageUrl
        {
            get => _leftImageUrl;
            set => SetProperty(ref _leftImageUrl, value);
        }

        public DocumentItemViewModel RightDocument
        {
            get => _rightDocument;
            set => SetProperty(ref _rightDocument, value);
        }

        public bool RightHasTiles
        {
            get => _rightHasTiles;
            set => SetProperty(ref _rightHasTiles, value);
        }

        public bool LeftHasTiles
        {
            get => _leftHasTiles;
            set => SetProperty(ref _leftHasTiles, value);
        }

        /// <summary>
        /// LoadDocuments sets this to true only after it has assigned both HasTiles flags. Until
        /// then, the IsTileLoading setter never applies its no-tiles fallback.
        /// </summary>
        private bool HasTilesFlagsAreSet { get; set; }

        public string RightImageUrl
        {
            get => _rightImageUrl;
            set => SetProperty(ref _rightImageUrl, value);
        }

        public TileCollection LeftTiles
        {
            get => _leftTiles;
            set => SetProperty(ref _leftTiles, value);
        }

        public TileCollection RightTiles
        {
            get => _rightTiles;
            set => SetProperty(ref _rightTiles, value);
        }

        public bool IsSideBySide
        {
            get => _isSideBySide;
            set
            {
                // ToggleMode can only run when the requested mode differs from IsSideBySide, so
                // its CanExecute is raised again after every change. Prepare writes the field
                // directly, so that first value raises neither this nor a property change.
                SetProperty(ref _isSideBySide, value);
                ToggleMode.RaiseCanExecuteChanged();
            }
        }

        public bool IsTileLoading
        {
            get => _isTileLoading;
            set
            {
                // Once both flags are known and neither side has tiles, turning loading on also
                // schedules a reset to false after 3 seconds, so the overlay does not stay up.
                // Setting it to false never schedules this.
                if (HasTilesFlagsAreSet && !LeftHasTiles && !RightHasTiles && value)
                {
                    WaitAndFakeTileLoadingStopped().FireAndForget();
                }

                // The field is stored before HandleTileIsLoading, which reads IsTileLoading to
                // decide whether to show or clear the overlay.
                SetProperty(ref _isTileLoading, value);
                HandleTileIsLoading();
            }
        }

        private async Task WaitAndFakeTileLoadingStopped()
        {
            // The reset goes through the property setter, so the overlay is disposed. The value is
            // false, so no further delay is started.
            await Task.Delay(3000);
            IsTileLoading = false;
        }

        public bool IsLeftManipulating
        {
            get => _isLeftManipulating;
            set
            {
                // SetProperty returns false when the value is unchanged, and that ends the mutual
                // updates between the two sides. If this is set to true while linked, the right
                // side is set to true and tries to set this one to true again, which returns here.
                if (!SetProperty(ref _isLeftManipulating, value))
                {
                    return;
                }

                // The two sides are linked whenever locked mode is on, or whenever the pages are
                // overlaid instead of side by side. The same test guards every scale and position
                // setter.
                if (IsLockedMode || !IsSideBySide)
                {
                    IsRightManipulating = IsLeftManipulating;
                }
            }
        }

        public bool IsRightManipulating
        {
            get => _isRightManipulating;
            set
            {
                if (!SetProperty(ref _isRightManipulating, value))
                {
                    return;
                }

                if (IsLockedMode || !IsSideBySide)
                {
                    IsLeftManipulating = IsRightManipulating;
                }
            }
        }

        public bool IsLockedMode
        {
            get => _isLockedMode;
            set
            {
                // Both scales are reset before the lock flag is stored, so the lock does not link
                // these two assignments. When side by side, each side gets its own minimum. When
                // overlaid, the setters still copy across: with minimums 0.5 (right) and 0.8
                // (left), RightScale=0.5 sets LeftScale=0.5, then LeftScale=0.8 sets
                // RightScale=0.8, so both end at the left minimum.
                if (value)
                {
                    RightScale = RightMinimumScale;
                    LeftScale = LeftMinimumScale;
                }

                SetProperty(ref _isLockedMode, value);
            }
        }

        public double LeftScale
        {
            get => _leftScale;
            set
            {
                // A change here is copied to RightScale when linked. The copy comes back unchanged
                // and stops at this check, so a linked set of 2.0 gives both scales 2.0 after one
                // round trip.
                if (!SetProperty(ref _leftScale, value))
                {
                    return;
                }

                if (IsLockedMode || !IsSideBySide)
                {
                    RightScale = value;
                }
            }
        }

        public double RightScale
        {
            get => _rightScale;
            set
            {
                if (!SetProperty(ref _rightScale, value))
                {
                    return;
                }

                if (IsLockedMode || !IsSideBySide)
                {
                    LeftScale = value;
                }
            }
        }

        public double PosXLeft
        {
            get => _posXLeft;
            set
            {
                // Positions use the same linking as scales. The copy to the other side only
                // happens when this side's value actually changed, which ends the exchange after
                // one round trip.
                if (SetProperty(ref _posXLeft, value) && (IsLockedMode || !IsSideBySide))
                {
                    PosXRight = value;
                }
            }
        }

        public double PosYLeft
        {
            get => _posYLeft;
            set
            {
                if (SetProperty(ref _posYLeft, value) && (IsLockedMode || !IsSideBySide))
                {
                    PosYRight = value;
                }
            }
        }

        public double PosXRight
        {
            get => _posXRight;
            set
            {
                if (SetProperty(ref _posXRight, value) && (IsLockedMode || !IsSideBySide))
                {
                    PosXLeft = value;
                }
            }
        }

        public double PosYRight
        {
            get => _posYRight;
            set
            {
                if (SetProperty(ref _posYRight, value) && (IsLockedMode || !IsSideBySide))
                {
                    PosYLeft = value;
                }
            }
        }

        public double LeftMinimumScale
        {
            get => _leftMinimumScale;
            set => SetProperty(ref _leftMinimumScale, value);
        }

        public double RightMinimumScale
        {
            get => _rightMinimumScale;
            set => SetProperty(ref _rightMinimumScale, value);
        }

        public int LeftZoom
        {
            get => _leftZoom;
            set => SetProperty(ref _leftZoom, value);
        }

        public double LeftHeight
        {
            get => _leftHeight;
            set => SetProperty(ref _leftHeight, value);
        }

        public double LeftWidth
        {
            get => _leftWidth;
            set => SetProperty(ref _leftWidth, value);
        }

        public double RightHeight
        {
            get => _rightHeight;
            set => SetProperty(ref _rightHeight, value);
        }

        public double RightWidth
        {
            get => _rightWidth;
            set => SetProperty(ref _rightWidth, value);
        }

        /// <summary>
        /// Holds the handle of the overlay that is currently shown. Giving it a new value,
        /// including null, disposes the previous handle, and that is how HandleTileIsLoading hides
        /// the overlay.
        /// </summary>
        private readonly SerialDisposable _loadingTileIndicator = new SerialDisposable();

        /// <summary>
        /// The default colours are black for the foreground plan and red for the background plan.
        /// ToggleFlippedState swaps them.
        /// </summary>
        private Color _foregroundCustomColor = Color.Black;
        public Color ForegroundCustomColor
        {
            get => _foregroundCustomColor;
            set => SetProperty(ref _foregroundCustomColor, value);
        }

        private Color _backgroundCustomColor = Color.Red;
        public Color BackgroundCustomColor
        {
            get => _backgroundCustomColor;
            set => SetProperty(ref _backgroundCustomColor, value);
        }

        public bool IsInformativeMode { get; } = false;

        public bool IsAlignMode
        {
            get => _isAlignMode;
            set => SetProperty(ref _isAlignMode, value);
        }

        public bool IsLeftDocumentOffline
        {
            get => _isLeftDocumentOffline;
            set => SetProperty(ref _isLeftDocumentOffline, value);
        }

        public bool IsRightDocumentOffline
        {
            get => _isRightDocumentOffline;
            set => SetProperty(ref _isRightDocumentOffline, value);
        }

        /// <summary>
        /// Before align mode is toggled, the colour popover is closed, annotations and tools are
        /// deselected, and IsCancelRequested is cleared so an earlier cancel does not carry into a
        /// new align session.
        /// </summary>
        public ICommand ToggleAlignMode => _toggleAlignMode ??= new MvxCommand(() =>
        {
            CloseColorSelectorIfNeeded();
            SimpleLayersViewModel.UnselectAllAnnotations();
            SimpleLayersViewModel.UnselectAllAnnotationToolsExcept(AnnotationType.NotSelected);
            IsCancelRequested = false;
            IsAlignMode = !IsAlignMode;
        });

        /// <summary>
        /// The parameter is the requested mode. The second lambda lets the command run only when
        /// that mode differs from the current one.
        /// </summary>
        public IMvxCommand ToggleMode => _toggleMode ??= new MvxCommand<bool>(isSideBySide =>
        {
            CloseColorSelectorIfNeeded();
            IsSideBySide = isSideBySide;
        }, isSideBySide => IsSideBySide != isSideBySide);

        /// <summary>
        /// Each step changes LeftZoom by 25, and this code applies no upper or lower bound.
        /// </summary>
        public IMvxCommand ZoomInLeft => _zoomInLeft ??= new MvxCommand(() => { LeftZoom += 25; });

        public IMvxCommand ZoomOutLeft => _zoomOutLeft ??= new MvxCommand(() => { LeftZoom -= 25; });

        /// <summary>
        /// Closes the shared colour popover, if it is open, before a mode change. The visibility
        /// flag is cleared so the next colour command opens the popover instead of closing it.
        /// </summary>
        private void CloseColorSelectorIfNeeded()
        {
            if (IsColorSelectorVisible)
            {
                Close(SelectCompareColorViewModel.StaticContext);
                IsColorSelectorVisible = false;
            }
        }

        public ICommand ToggleLockedMode => _toggleLockedMode ??= new MvxCommand(() =>
        {
            IsLockedMode = !IsLockedMode;
        });

        /// <summary>
        /// This is a plain property with no change notification; only the commands in this class
        /// change it.
        /// </summary>
        public bool IsColorSelectorVisible { get; set; } = false;

        /// <summary>
        /// Works as a toggle on a popover context shared with the background command. A first tap
        /// opens the foreground picker and a second tap closes it. If the background picker is
        /// open, this tap only closes it, because the flag flips to false.
        /// </summary>
        public ICommand SelectForegroundPlanColor => _selectForegroundPlanColor ??= new MvxCommand<object>(originalView =>
        {
            if (IsColorSelectorVisible)
            {
                Close(SelectCompareColorViewModel.StaticContext);
            }

            IsColorSelectorVisible = !IsColorSelectorVisible;
            if (IsColorSelectorVisible)
            {
                ShowPopoverViewModel<SelectCompareColorViewModel>(originalView, new { IsBackground = false }, SelectCompareColorViewModel.StaticContext);
            }
        });

        public bool IsFlipped
        {
            get => _isFlipped;
            set => SetProperty(ref _isFlipped, value);
        }

        /// <summary>
        /// Swaps the two plan colours and inverts IsFlipped, so two calls restore the original
        /// state.
        /// </summary>
        public ICommand ToggleFlippedState => _toggleFlippedState ??= new MvxCommand(() =>
        {
            var temp = BackgroundCustomColor;
            BackgroundCustomColor = ForegroundCustomColor;
            ForegroundCustomColor = temp;
            IsFlipped = !IsFlipped;
        });

        public ICommand SelectBackgroundPlanColor => _selectBackgroundPlanColor ??= new MvxCommand<object>(originalView =>
        {
            if (IsColorSelectorVisible)
            {
                Close(SelectCompareColorViewModel.StaticContext);
            }

            IsColorSelectorVisible = !IsColorSelectorVisible;
            if (IsColorSelectorVisible)
            {
                // Opens the same popover as the foreground command on the same static context, but
                // marked IsBackground = true.
                ShowPopoverViewModel<SelectCompareColorViewModel>(originalView, new { IsBackground = true }, SelectCompareColorViewModel.StaticContext);
            }
        });

        public bool IsSharePopupVisible
        {
            get => _isSharePopupVisible;
            set => SetProperty(ref _isSharePopupVisible, value);
        }

        /// <summary>
        /// Returns early while IsSharePopupVisible is true, so repeated taps do not stack share
        /// popovers. The title formats both documents' SheetNameAndRevision, so LoadDocuments must
        /// have set LeftDocument and RightDocument first.
        /// </summary>
        public ICommand Share => _share ??= new MvxCommand<DocumentViewerViewModel.ShareParameters>((parameters) =>
        {
            if (IsSharePopupVisible)
            {
                return;
            }

            IsSharePopupVisible = true;
            var args = new { FilePath = parameters.CurrentViewFilePath, Title = string.Format(Localize("compare_share_title"), LeftDocument.SheetNameAndRevision, RightDocument.SheetNameAndRevision) };
            ShowPopoverViewModel<CompareShareViewModel>(parameters.OriginatingView, args);
        });

        public ComparerViewViewModel(IAsyncAlert asyncAlert, ProjectBrowseService projectBrowseService, ProjectService projectService, DocumentDownloadService documentDownloadService)
        {
            _asyncAlert = asyncAlert;
            _projectBrowseService = projectBrowseService;
            _projectService = projectService;
            _documentDownloadService = documentDownloadService;
        }

        /// <summary>
        /// Resolves the overlay service from the IoC container on every call. Assigning the result
        /// to the SerialDisposable replaces and disposes any overlay already showing, so only one
        /// is ever held.
        /// </summary>
        private void HandleTileIsLoading()
        {
            var loadingOverlay = Mvx.IoCProvider.Resolve<ILoadingOverlay>();
            _loadingTileIndicator.Disposable = IsTileLoading ? loadingOverlay.Show(false, true, Localize("compare_loading_tiles"), false) : null;
        }

        /// <summary>
        /// Forwards the appearance to the nested layers view model after the base class has handled
        /// it.
        /// </summary>
        public override void ViewWillAppear(bool isFirstTime)
        {
            base.ViewWillAppear(isFirstTime);
            SimpleLayersViewModel.ViewWillAppear(isFirstTime);
        }

        /// <summary>
        /// On disappear, other layer views are closed and annotation tools are deselected before
        /// the nested view model gets its own ViewWillDisappear.
        /// </summary>
        public override void ViewWillDisappear()
        {
            base.ViewWillDisappear();
            SimpleLayersViewModel.CloseOtherViews();
            SimpleLayersViewModel.UnselectAllAnnotationToolsExcept(AnnotationType.NotSelected);
            SimpleLayersViewModel.ViewWillDisappear();
        }

        /// <summary>
        /// The nested view model is closed before the base class, which is the reverse of the order
        /// used on appear.
        /// </summary>
        public override void ViewClosed()
        {
            SimpleLayersViewModel.ViewClosed();
            base.ViewClosed();
        }

        public override void Prepare(ComparerViewNavModel parameter)
        {
            _isSideBySide = parameter.IsSideBySide;
            PreventCloseAllPopups = parameter.PreventCloseAllPopUps;
            // LoadDocuments runs fire-and-forget, so Prepare returns before any document data is
            // available. Properties fill in later through change notifications.
            LoadDocuments(parameter.LeftDocument, parameter.LeftPage, parameter.RightDocument, parameter.RightPage).FireAndForget();
        }

        /// <summary>
        /// Sizes and tile flags are set synchronously at the start. The offline checks then run one
        /// after the other, because each side's image source depends on its offline flag. The two
        /// sides' remaining loading runs in parallel.
        /// </summary>
        private async Task LoadDocuments(Document leftDocument, int leftPage, Document rightDocument, int rightPage)
        {
            // A document counts as tiled when its TilesSize is greater than zero. These flags
            // control the IsTileLoading fallback.
            RightHasTiles = rightDocument.TilesSize > 0;
            LeftHasTiles = leftDocument.TilesSize > 0;
            HasTilesFlagsAreSet = true;
            var leftDocumentSize = leftDocument.GetDocumentSizeForPage(leftPage);
            LeftHeight = leftDocumentSize.Height;
            LeftWidth = leftDocumentSize.Width;
            var rightDocumentSize = rightDocument.GetDocumentSizeForPage(rightPage);
            RightHeight = rightDocumentSize.Height;
            RightWidth = rightDocumentSize.Width;

            var leftDownloadedItem = await _documentDownloadService.GetDownloadItem(leftDocument.Id);
            // The offline flag only changes when a download record exists. With no record, it
            // stays false and the page is loaded from its thumbnail URL.
            if (leftDownloadedItem != null)
            {
                IsLeftDocumentOffline = leftDownloadedItem.AllDocumentsAreDownloaded;
            }
            var rightDownloadedItem = await _documentDownloadService.GetDownloadItem(rightDocument.Id);
            if (rightDownloadedItem != null)
            {
                IsRightDocumentOffline = rightDownloadedItem.AllDocumentsAreDownloaded;
            }
            // Storage info is fetched once for the left document's project and used for both
            // sides.
            var storageInfo = await _projectService.GetStorageInfo(leftDocument.ProjectId);
            var leftTask = Task.Run(async () =>
            {
                LeftDocument = DocumentItemViewModel.Create(leftDocument, storageInfo);
                // Offline pages are read from the download archive by file name, with the page
                // number padded to three digits, so page 7 becomes page_007_thumbnail.png.
                LeftImageUrl = IsLeftDocumentOffline ? _documentDownloadService.GetFilePathFromArchive(leftDocument.Id, $"page_{leftPage:000}_thumbnail.png") : LeftDocument.GetThumbnailUrl(leftPage, 0);
                LeftTiles = await TileHelpers.GetTiles(LeftDocument, _projectService, leftPage);
            });
            var rightTask = Task.Run(async () =>
            {
                RightDocument = DocumentItemViewModel.Create(rightDocument, storageInfo);
                RightImageUrl = IsRightDocumentOffline ? _documentDownloadService.GetFilePathFromArchive(rightDocument.Id, $"page_{rightPage:000}_thumbnail.png") : RightDocument.GetThumbnailUrl(rightPage, 0);
                RightTiles = await TileHelpers.GetTiles(RightDocument, _projectService, rightPage);
            });
            // Waits for both sides. An exception from either task comes out of this await into the
            // fire-and-forget call in Prepare.
            await Task.WhenAll([leftTask, rightTask]);
        }

        /// <summary>
        /// The offline banner appears only when the connection is lost and neither document is
        /// available offline. If either document is downloaded, every connectivity change sets the
        /// banner to false.
        /// </summary>
        public override void ConnectivityChanged(object sender, bool isConnected)
        {
            base.ConnectivityChanged(sender, isConnected);
            ShouldDisplayOfflineMessage = !IsLeftDocumentOffline && !IsRightDocumentOffline && !isConnected;
        }

        /// <summary>
        /// Only hides the banner; the next connectivity change can show it again.
        /// </summary>
        public ICommand HideOfflineMessage => _hideOfflineMessage ??= new MvxCommand(() => ShouldDisplayOfflineMessage = false);

        public bool ShouldDisplayOfflineMessage
        {
            get => _shouldDisplayOfflineMessage;
            set => SetProperty(ref _shouldDisplayOfflineMessage, value);
        }

        /// <summary>
        /// These toast members describe the align-mode prompt, whose Done and Cancel buttons map to
        /// PositiveCommand and NegativeCommand.
        /// </summary>
        public bool IsPositiveButtonVisible { get; } = true;
        public bool IsNegativeButtonVisible { get; } = true;

        public string ToastImage { get; } = "icon_move";
        public string ToastText => Localize("compare_align_toast");
        public string ToastPositiveText => Localize("done");
        public string ToastNegativeText => Localize("cancel");

        public bool IsCancelRequested
        {
            get => _isCancelRequested;
            set => SetProperty(ref _isCancelRequested, value);
        }

        /// <summary>
        /// Done leaves align mode and keeps IsCancelRequested at false, the value ToggleAlignMode
        /// set when the session started.
        /// </summary>
        public ICommand PositiveCommand => _positiveCommand ??= new MvxCommand(() =>
        {
            IsAlignMode = false;
        });

        public ICommand NegativeCommand => _negativeCommand ??= new MvxCommand(() =>
        {
            // The cancel flag is set before align mode turns off, so anything reacting to
            // IsAlignMode becoming false already sees the cancel request.
            IsCancelRequested = true;
            IsAlignMode = false;
        });

    }
}
