/*
 * Shows the photos held by the shared PhotoService one at a time in full screen, and lets the user
 * step through them, rename or share the current one, and save an annotated version of it. The
 * constructor hands PhotoService a callback that re-raises every property derived from the current
 * photo, so the service can refresh this view. Prepare records the id of the photo first shown and
 * the context flags. SaveCurrentPhoto uses those flags to pick where an edit goes: photo explorer
 * storage, the issue tracker, or the owning annotation. Edits are saved before moving to another
 * photo and when the view disappears, and view lifecycle calls are forwarded to a child
 * SimpleLayersViewModel.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using LannoDor.Core.Services;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Extensions;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.DownloadCacheEx;

using Models.Navigation;
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using LannoDor.Client.Entities.Annotations;
using LannoDor.Client.Entities;
using System.Collections.Concurrent;

namespace LannoDor.Core.ViewModels.Viewer.Popovers;

public class FullScreenPhotoViewModel : BaseViewModel<FullScreenPhotoNavModel>
{
    private readonly IAsyncAlert _asyncAlert;
    private readonly IAnnotationService _annotationService;
    private readonly ProjectService _projectService;
    private readonly IssueTrackingService _issueTrackingService;
    private readonly ILannoDorFileDownloadCache _downloadCacheService;

    /// <summary>
    /// Only the FullScreenPhotoNavModel overload of Prepare sets this flag and the two below it,
    /// and SaveCurrentPhoto uses them to choose the save path.
    /// </summary>
    public bool IsInCurrentIssue
    {
        get;
        private set;
    }

    public bool IsInPhotoExplorer
    {
        get;
        private set;
    }

    public bool IsInAnnotation
    {
        get;
        private set;
    }

    /// <summary>
    /// Fallback annotation for SaveAnnotationPhoto when the photo carries no AnnotationId;
    /// Guid.Empty while IsInAnnotation is set makes SaveCurrentPhoto skip saving.
    /// </summary>
    public Guid AnnotationId
    {
        get;
        private set;
    }

    public PhotoService PhotoService { get; }

    public FullScreenPhotoViewModel(IAsyncAlert asyncAlert, PhotoService photoService,
        IAnnotationService annotationService, ProjectService projectService,
        IssueTrackingService issueTrackingService, ILannoDorFileDownloadCache downloadCacheService)
    {
        _asyncAlert = asyncAlert;
        PhotoService = photoService;
        _annotationService = annotationService;
        _projectService = projectService;
        _issueTrackingService = issueTrackingService;
        _downloadCacheService = downloadCacheService;
            
        // Assigns a delegate rather than subscribing, so this view model replaces any callback the
        // service held before.
        PhotoService.RaiseCurrentPhotosProperties = RaiseCurrentPhotoProperties;
    }

    /// <summary>
    /// These properties are computed from PhotoService on each read rather than stored, so bindings
    /// refresh only when they are raised here.
    /// </summary>
    protected void RaiseCurrentPhotoProperties()
    {
        RaisePropertyChanged(() => IsReadOnly);
        RaisePropertyChanged(() => Index);
        RaisePropertyChanged(() => NbPhotos);
        RaisePropertyChanged(() => CurrentPhotoString);
        RaisePropertyChanged(() => PhotoInfosString);
        RaisePropertyChanged(() => PhotoInfoNameString);
        RaisePropertyChanged(() => PhotoInfoDateString);
        RaisePropertyChanged(() => CanDisplayPreviousPhoto);
        RaisePropertyChanged(() => CanDisplayNextPhoto);
    }
        
    /// <summary>
    /// Id of the current photo as it was when shown; SaveAnnotatedPhoto gives the photo a new Id,
    /// so this older id is what locates its original entry in the annotation's Photos array.
    /// </summary>
    private Guid _notEditedPhotoId;

    public override void Prepare(FullScreenPhotoNavModel parameter)
    {
        // Reads CurrentPhoto.Id directly, so the service must already have a current photo when
        // this view is prepared.
        _notEditedPhotoId = PhotoService.CurrentPhoto.Id;
            
        AnnotationId = parameter.AnnotationId;
        IsInAnnotation = parameter.IsInAnnotation;
        CanAnnotatePhoto = parameter.CanAnnotatePhoto;
        IsInCurrentIssue = parameter.IsInCurrentIssue;
        IsInPhotoExplorer = parameter.IsInPhotoExplorer;
    }

    /// <summary>
    /// The legacy overload reads only these two keys and leaves the context flags untouched, so on
    /// a fresh instance saving follows the annotation path.
    /// </summary>
    public override void Prepare(LegacyNavigationModel parameter)
    {
        _notEditedPhotoId = PhotoService.CurrentPhoto.Id;

        CanAnnotatePhoto = parameter.Get<bool>("canAnnotatePhoto", b => b.SafeToBool());
        AnnotationId = parameter.Get<Guid>("annotationId", id => id.SafeToGuid());
    }

    public override void ViewWillAppear(bool isFirstTime)
    {
        base.ViewWillAppear(isFirstTime);
        SimpleLayersViewModel.ViewWillAppear(isFirstTime);
    }

    public override void ViewWillDisappear()
    {
        // Tools and other views of the child are closed before the current photo is saved; the
        // upload check afterwards is started without being awaited.
        SimpleLayersViewModel.CloseOtherViews();
        SimpleLayersViewModel.UnselectAllAnnotationToolsExcept();
        SimpleLayersViewModel.ViewWillDisappear();

        SaveCurrentPhoto(PhotoService.CurrentPhoto);
        PhotoService.CheckAndUploadPendings().FireAndForget();

        base.ViewWillDisappear();
    }

    public override void ViewClosed()
    {
        SimpleLayersViewModel.ViewClosed();
        base.ViewClosed();
    }

    /// <summary>
    /// Created at field initialization so the lifecycle forwarding has an instance before any view
    /// event.
    /// </summary>
    private SimpleLayersViewModel _simpleLayersViewModel = new SimpleLayersViewModel();

    public SimpleLayersViewModel SimpleLayersViewModel
    {
        get => _simpleLayersViewModel;
        set => SetProperty(ref _simpleLayersViewModel, value);
    }

    /// <summary>
    /// -1 when there is no list or no current photo; IndexOf also gives -1 if the current photo is
    /// not in the list. Example: current photo third of five gives 2.
    /// </summary>
    public int Index => PhotoService.PhotoViewModels != null && PhotoService.CurrentPhoto != null
        ? PhotoService.PhotoViewModels.IndexOf(PhotoService.CurrentPhoto)
        : -1;

    public int NbPhotos => PhotoService.PhotoViewModels != null
        ? PhotoService.PhotoViewModels.Count
        : -1;

    /// <summary>
    /// Read-only is derived from the photo's delete permission and disables the Rename command.
    /// </summary>
    public bool IsReadOnly => !PhotoService.CurrentPhoto.CanDelete;

    /// <summary>
    /// Index is shifted to one-based for display: Index 2 of 5 photos is shown with the values 3
    /// and 5.
    /// </summary>
    public string CurrentPhotoString => string.Format(Localize("selectphoto_currentpageformat"), Index + 1, NbPhotos);

    /// <summary>
    /// The date uses the full date/time pattern "F" of the current language's culture, applied to
    /// the local time.
    /// </summary>
    public string PhotoInfosString => string.Format(Localize("selectphoto_photoinfo"),
        PhotoService.CurrentPhoto.UploaderName,
        PhotoService.CurrentPhoto.TakenOn.LocalDateTime.ToString("F", new CultureInfo(CurrentLanguage)));

    public string PhotoInfoNameString => PhotoService.CurrentPhoto.UploaderName;

    public string PhotoInfoDateString => PhotoService.CurrentPhoto.TakenOn.LocalDateTime.ToString("F", new CultureInfo(CurrentLanguage));

    private readonly Dictionary<Guid, string> _guidFullNameDictionary = new Dictionary<Guid, string>();

    private ICommand _rename;
    public ICommand Rename
    {
        get
        {
            // Created once on first read; its CanExecute re-evaluates IsReadOnly on each check.
            return _rename ??= new MvxAsyncCommand(async () =>
                {
                    await ShowRename();
                },
                () => !IsReadOnly);
        }
    }

    private ICommand _displayNextPhoto;
    public ICommand DisplayNextPhoto
    {
        get
        {
            // The departing photo is saved first; DisplayPhoto then moves only if CanDisplayPhoto
            // accepts the target. Example: at Index 4 of 5, target 5 is rejected and the photo
            // stays.
            return _displayNextPhoto ??= new MvxCommand(() =>
                {
                    SaveCurrentPhoto(PhotoService.CurrentPhoto);

                    DisplayPhoto.Execute(Index + 1);
                });
        }
    }

    private ICommand _displayPreviousPhoto;
    public ICommand DisplayPreviousPhoto
    {
        get
        {
            return _displayPreviousPhoto ??= new MvxCommand(() =>
                {
                    SaveCurrentPhoto(PhotoService.CurrentPhoto);

                    DisplayPhoto.Execute(Index - 1);
                });
        }
    }

    private ICommand _displayPhoto;
    public ICommand DisplayPhoto
    {
        get
        {
            return _displayPhoto ??= new MvxCommand<int>(photoIndex =>
                {
                    // _notEditedPhotoId is reset to the newly shown photo so later annotation
                    // saves look up that photo's entry.
                    PhotoService.CurrentPhoto = PhotoService.PhotoViewModels[photoIndex];
                    _notEditedPhotoId = PhotoService.CurrentPhoto.Id;
                }, CanDisplayPhoto);
        }
    }

    /// <summary>
    /// Accepts 0 to NbPhotos - 1; with no list NbPhotos is -1 and no index passes.
    /// </summary>
    private bool CanDisplayPhoto(int photoIndex)
    {
        return photoIndex >= 0 && photoIndex < NbPhotos;
    }

    public bool CanDisplayPreviousPhoto => Index > 0;

    /// <summary>
    /// Example: with no list, Index and NbPhotos are both -1, so -1 &lt; -2 is false and the next
    /// button stays disabled.
    /// </summary>
    public bool CanDisplayNextPhoto => Index < NbPhotos - 1;

    private ICommand _shareImageCommand;
    public ICommand ShareImageCommand
    {
        get
        {
            return _shareImageCommand ??= new MvxCommand<object>(originatingView =>
                {
                    // The cached download path is preferred, with the photo's local image path as
                    // fallback; sharing does nothing when neither is available.
                    var filePath = 
                        _downloadCacheService.GetLocalFilePath(PhotoService.CurrentPhoto.Url)
                        ?? PhotoService.CurrentPhoto.LocalImagePath;

                    if (string.IsNullOrEmpty(filePath))
                    {
                        return;
                    }

                    // WPF opens ShareImageViewModel with an anonymous parameter object; other
                    // platforms use ShowShareImagePopoverViewModel.
                    if (DeviceInfo.IsWPF())
                    {
                        var bag = new { currentViewFilePath = filePath, sheetName = Localize("fullscreenphoto_sharedimage") };

                        this.ShowPopoverViewModel<ShareImageViewModel>(originatingView, bag);
                    }
                    else
                    {
                        ShowShareImagePopoverViewModel(originatingView, filePath);
                    }
                });
        }
    }

    private async Task ShowRename()
    {
        var photoDescription = await _asyncAlert.Prompt(Localize("selectphoto_renamephoto"), null,
            positiveButton: Localize("ok"), negativeButton: Localize("cancel"), prefilledValue: PhotoService.CurrentPhoto.Description);
            
        // A null result is treated as cancellation and leaves the description unchanged; an empty
        // string is still saved.
        if (photoDescription == null)
        {
            return;
        }
        PhotoService.CurrentPhoto.Description = photoDescription.Trim();
            
        SaveCurrentPhoto(PhotoService.CurrentPhoto);
    }

    /// <summary>
    /// Flags are checked in priority order and the first match wins: photo explorer, then current
    /// issue, then annotation. With no flag set the annotation path runs using AnnotationId as
    /// fallback.
    /// </summary>
    private void SaveCurrentPhoto(SelectablePhotoViewModel photoViewModel)
    {
        if (IsInPhotoExplorer)
        {
            SaveCurrentPhotoForPhotoExplorer(photoViewModel);
            return;
        }

        if (IsInCurrentIssue)
        {
            SaveCurrentPhotoForIssue(photoViewModel).FireAndForget();
            return;
        }

        if (IsInAnnotation && AnnotationId == Guid.Empty)
        {
            return;
        }

        SaveAnnotationPhoto(photoViewModel);
    }

    private bool _canAnnotatePhoto;
    public bool CanAnnotatePhoto
    {
        get => _canAnnotatePhoto;
        set => SetProperty(ref _canAnnotatePhoto, value);
    }

    private ICommand _saveAnnotatedPhoto;
    public ICommand SaveAnnotatedPhoto
    {
        get
        {
            // Receives the annotated image bytes. The photo at Index gets the Id and local path of
            // the newly saved image and a TakenOn of now; outside an issue the annotation entry is
            // then replaced, located through _notEditedPhotoId because the Id has just changed.
            return _saveAnnotatedPhoto ??= new MvxCommand<byte[]>(bytes =>
                {
                    if (!CanAnnotatePhoto)
                    {
                        return;
                    }

                    // ElementAtOrDefault yields null for Index -1 or any index past the end, so no
                    // photo is changed then.
                    var photoViewModel = PhotoService.PhotoViewModels.ElementAtOrDefault(Index);
                    if (photoViewModel == null)
                    {
                        return;
                    }

                    photoViewModel.LocalImagePath = null;

                    var result = PhotoService.SavePhoto(bytes);
                    photoViewModel.Id = result.Id;
                    photoViewModel.LocalImagePath = result.LocalPath;
                    photoViewModel.TakenOn = DateTimeOffset.Now;
                    
                    if (IsInCurrentIssue)
                    {
                        return;
                    }

                    SaveAnnotationPhoto(PhotoService.CurrentPhoto, _notEditedPhotoId);
                });
        }
    }

    /// <summary>
    /// Only a photo with changes is saved. The annotation comes from the photo's own AnnotationId
    /// or else this view's AnnotationId, and the matching entry is replaced in memory before
    /// AddOrUpdate is started without being awaited.
    /// </summary>
    private void SaveAnnotationPhoto(SelectablePhotoViewModel photoViewModel, Guid? notEditedPhotoId = null)
    {
        if (!photoViewModel.HasChanges)
        {
            return;
        }

        var annotationId = photoViewModel.AnnotationId ?? AnnotationId;
        var annotationViewModel = _annotationService.FindAnnotation(annotationId);
        if (annotationViewModel == null)
        {
            return;
        }

        var photoId = notEditedPhotoId ?? photoViewModel.Id;
        // Example: an annotated photo whose Id changed from A to B is found by passing A as
        // notEditedPhotoId; without it the lookup uses B and returns -1.
        var index = Array.FindIndex(annotationViewModel.Photos, p => p.Id == photoId);
        if (index < 0)
        {
            return;
        }
        annotationViewModel.Photos[index] = photoViewModel.ToPhoto();

        _annotationService.AddOrUpdate(annotationViewModel.ToAnnotation(), false).FireAndForget();
    }

    private async Task SaveCurrentPhotoForIssue(SelectablePhotoViewModel photoViewModel)
    {
        if (!photoViewModel.HasChanges)
        {
            return;
        }

        // Only the description is sent to issue tracking; other changes of the photo are not
        // passed here.
        await _issueTrackingService.ModifyPhotoDescription(photoViewModel.Id, photoViewModel.Description);
    }

    private void SaveCurrentPhotoForPhotoExplorer(SelectablePhotoViewModel photoViewModel)
    {
        if (!photoViewModel.HasChanges)
        {
            return;
        }

        // The photo save is started without being awaited, and the annotation patch below runs
        // right after it.
        PhotoService.SavePhoto(photoViewModel).FireAndForget();

        if (photoViewModel?.AnnotationId == null)
        {
            return;
        }

        var annotationViewModel = _annotationService.FindAnnotation(photoViewModel.AnnotationId.Value);
        if (annotationViewModel == null)
        {
            return;
        }

        var photo = photoViewModel.ToPhoto();

        // Gives -1 when no entry shares the photo's Id. Unlike SaveAnnotationPhoto, only the
        // in-memory array is updated and AddOrUpdate is not called.
        int index = Array.IndexOf(annotationViewModel.Photos, annotationViewModel.Photos.FirstOrDefault(p => p.Id == photo.Id));
        if (index < 0)
        {
            return;
        }

        annotationViewModel.Photos[index] = photo;
    }
}
