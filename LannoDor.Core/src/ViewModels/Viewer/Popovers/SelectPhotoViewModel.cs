/*
 * Photo-group popover for one annotation. Prepare resolves the annotation and project, Initialize
 * loads photos, title and read-only state into the shared PhotoService, and the commands add,
 * delete and rename photos. Each change is copied into the annotation's Photos or Text and saved
 * through AddOrUpdate without awaiting. Closing by CloseCommand or a CloseAllPopups message writes
 * the name back, unselects the annotation, unsubscribes and closes; pending uploads then start in
 * the background.
 */
using MvvmCross.Commands;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using LannoDor.Client.Entities;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Messages;
using LannoDor.Core.Services;
using LannoDor.Core.Services.Entities;
using System.Windows.Input;
using LannoDor.Core.Entities;
using LannoDor.Core.Extensions;
using LannoDor.Core.ViewModels.Annotations;
using Models.Navigation;

namespace LannoDor.Core.ViewModels.Viewer.Popovers;

public class SelectPhotoViewModel : BasePhotoViewModel
{
    private readonly IAnnotationService _annotationService;

    private MvxSubscriptionToken _token = default!;
    private Guid _projectId;
    private AnnotationViewModel? _annotation;

    /// <summary>
    /// Keys the popover to the annotation id, so Prepare must have found an annotation first.
    /// </summary>
    public override string? Context => _annotation!.Id.ToString();

    public SelectPhotoViewModel(PhotoService photoService, IAnnotationService annotationService) : base(photoService)
    {
        _annotationService = annotationService;

        // PhotoService calls this back when its read-only state changes, refreshing every property
        // and command availability that depends on it.
        PhotoService.RaiseIsReadonlyProperties = () =>
        {
            RaisePropertyChanged(() => UserCanModify);
            RaisePropertyChanged(() => HideSelectModeButtons);
            RaisePropertyChanged(() => HideViewModeButtons);
            RenameGroup.RaiseCanExecuteChanged();
            ShowSelectPhotoSourceMenu.RaiseCanExecuteChanged();
            AddPhotos.RaiseCanExecuteChanged();
        };
    }

    public override void Prepare(LegacyNavigationModel parameter)
    {
        // Both ids go through SafeToGuid; the annotation is looked up once here and kept for the
        // popover's lifetime.
        var annotationId = parameter.Get("annotationId", a => a.SafeToGuid());
        var projectId = parameter.Get("projectId", p => p.SafeToGuid());

        _annotation = _annotationService.FindAnnotation(annotationId);
        _projectId = projectId;
    }

    public override void Start()
    {
        base.Start();

        // The token is kept so CloseAndUnsubscribe can drop this exact subscription.
        _token = _messenger.Subscribe<CloseAllPopups>(m => CloseAndUnsubscribe());
    }

    public override async Task Initialize()
    {
        await base.Initialize();

        PhotoGroupName = _annotation!.Text;

        await PhotoService.InitPhotosAndTitleAndReadOnly(_annotation.Id, _projectId);
    }

    public override void Close(string? context)
    {
        base.Close(context);

        // Pending uploads are started but not awaited, so Close returns without waiting for them.
        PhotoService.CheckAndUploadPendings().FireAndForget();
    }

    private void CloseAndUnsubscribe()
    {
        // The current group name is written back, and the annotation is left unselected with its
        // popup flag cleared before it is saved.
        if (_annotation != null)
        {
            _annotation.Text = PhotoGroupName;
            _annotation.IsPopupShown = false;
            _annotation.SetState(Annotations.AnnotationState.Unselected);
            _annotationService.AddOrUpdate(_annotation.ToAnnotation()).FireAndForget();
        }

        // Unsubscribing first stops a later CloseAllPopups message from reaching this instance.
        _messenger.Unsubscribe<CloseAllPopups>(_token);
        Close(null);
    }

    public override bool UserCanModify => !PhotoService.IsReadOnly;

    /// <summary>
    /// Enabled only while the user can modify. A null or empty pick adds nothing. When the first
    /// result is a camera photo marked for editing, the last added photo opens full screen for
    /// annotating.
    /// </summary>
    public override ICommand AddPhotos => _addPhotos ??= new MvxAsyncCommand<object?>(async (originatingView) =>
    {
        var imageResult = await PhotoService.SelectNewPhotos(originatingView);
        if (imageResult == null)
        {
            return;
        }

        var result = imageResult.ElementAtOrDefault(0);
        if (result == null)
        {
            return;
        }

        var photos = AddImage(imageResult!);

        if (result.IsPhotoFromCamera && result.ShouldEdit)
        {
            DisplayFullScreenAndAnnotate.ExecuteIfPossible(photos.Last());
        }
    },
    _ => UserCanModify);

    public override ICommand SelectPhotos => _selectPhotos ??= new MvxAsyncCommand(async () =>
    {
        var imageResult = await PhotoService.SelectNewPhoto();
        AddImage(imageResult!);
    });

    public override ICommand TakePhotos => _takePhotos ??= new MvxAsyncCommand(async () =>
    {
        var imageResult = await PhotoService.TakeNewPhoto();
        if (imageResult == null)
        {
            return;
        }

        var photos = AddImage(imageResult);

        if (imageResult.IsPhotoFromCamera && imageResult.ShouldEdit)
        {
            DisplayFullScreenAndAnnotate.ExecuteIfPossible(photos.Last());
        }
    });

    public override ICommand CloseCommand => _closeCommand ??= new MvxCommand(CloseAndUnsubscribe);

    /// <summary>
    /// Returns the created view models in input order, or an empty array for null or empty input.
    /// </summary>
    private SelectablePhotoViewModel[] AddImage(params ImageResult[] imageResults)
    {
        if (imageResults == null || !imageResults.Any())
        {
            return [];
        }

        var userFullName = CurrentAccount.FullName;
        var photosVm = imageResults.Select(imageResult => PhotoService.CreatePhotoViewModel(imageResult, _annotation!.OwnerId, userFullName))
            .ToArray();

        // New items are merged into the shared list ordered by TakenOn, and then the list is asked
        // to scroll to the top.
        PhotoService.PhotoViewModels.InsertRangeSorted(photosVm, p => p.TakenOn, true);

        _messenger.Publish(new ShouldScrollMessage(this, ScrollPosition.Top));

        var photos = photosVm.Select(viewModel => new Photo(viewModel.Id, _annotation!.OwnerId, string.Empty, viewModel.TakenOn, ""));
        // The new Photo entries carry empty descriptions and are appended to the existing ones,
        // with a null list counting as empty; two existing photos plus one added give three.
        _annotation!.Photos = (_annotation.Photos ?? []).Concat(photos).ToArray();
        _annotation.Text = PhotoGroupName;

        _annotationService.AddOrUpdate(_annotation.ToAnnotation()).FireAndForget();
        _annotationService.UnselectFocusedAnnotation();

        return photosVm;
    }

    public override ICommand DeletePhotos => _deletePhotos ??= new MvxAsyncCommand(async () =>
    {
        // Only selected photos are deleted; with none selected, the command returns before asking.
        var photosToRemove = PhotoService.PhotoViewModels.Where(vm => vm.Selected).ToList();
        if (!photosToRemove.Any())
        {
            return;
        }

        // With three selected, the plural form of "x_photo" for 3 is formatted with 3 and inserted
        // into the confirmation message.
        var nbPhotosString = string.Format(LocalizePlural("x_photo", photosToRemove.Count), photosToRemove.Count);
        var message = string.Format(Localize("delete_photo_confirmation"), nbPhotosString);
        var shouldContinue = await AsyncAlert.ShowSystem(Localize("delete_photo_title"), message, Localize("yes"), Localize("no"));
        if (!shouldContinue)
        {
            return;
        }

        Cancel.Execute(null);

        await PhotoService.DeletePhotos(photosToRemove.Select(p => p.Id).ToArray());

        if (_annotation == null)
        {
            return;
        }

        var newPhotos = new List<Photo>();
        // The annotation's photo list is rebuilt from whatever remains in the service's list,
        // rather than by removing entries, so it mirrors that list exactly.
        foreach (var photoViewModel in PhotoService.PhotoViewModels)
        {
            var newPhoto = new Photo(photoViewModel.Id, photoViewModel.UploadedBy, photoViewModel.Description, photoViewModel.TakenOn, "");
            newPhotos.Add(newPhoto);
        }

        _annotation.Photos = newPhotos.ToArray();

        _annotationService.AddOrUpdate(_annotation.ToAnnotation()).FireAndForget();
    });

    public IMvxCommand RenameGroup => _renameGroup ??= new MvxAsyncCommand(async () =>
    {
        await ShowRenameGroup();
    }, () => UserCanModify);

    private async Task ShowRenameGroup()
    {
        var photoGroupName = await AsyncAlert.Prompt(
            Localize("selectphoto_rename"),
            null,
            Localize("ok"),
            Localize("cancel"),
            "",
            false,
            false,
            false,
            false,
            PhotoGroupName);

        // A null prompt result means the rename was cancelled, and the name is left untouched.
        if (photoGroupName == null)
        {
            return;
        }

        // The trimmed name updates the view even when no annotation is attached; it is saved only
        // when one is.
        PhotoGroupName = photoGroupName.Trim();
        if (_annotation == null)
        {
            return;
        }

        _annotation.Text = PhotoGroupName;
        _annotationService.AddOrUpdate(_annotation.ToAnnotation()).FireAndForget();
    }

    protected override void ShowPhotoFullScreen(SelectablePhotoViewModel photo, bool canAnnotatePhoto = false)
    {
        PhotoService.CurrentPhoto = photo;
        ShowPhotoFullScreenViewModel(new FullScreenPhotoNavModel
        {
            CanAnnotatePhoto = canAnnotatePhoto,
            AnnotationId = _annotation!.Id
        });
    }

    private IMvxCommand? _renameGroup;
    private ICommand? _addPhotos;
    private ICommand? _selectPhotos;
    private ICommand? _takePhotos;
    private ICommand? _closeCommand;
    private ICommand? _deletePhotos;
}
