/*
 * Full-screen preview of a list of photos, with paging, sharing and optional annotation. Prepare
 * supplies the photo list, the starting photo and whether annotation is allowed. CurrentPhoto
 * drives all the derived display strings. In view-only mode, paging and closing publish an update
 * message for a photo that has changes. In annotation mode, paging is blocked, and saved
 * annotation bytes are stored and announced with an insert message. The layers view model follows
 * this view's appear, disappear and close events.
 */
using Extensions;
using Models.Navigation;
using MvvmCross.Commands;
using LannoDor.Client.Entities.Annotations;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Messages.Photos;
using LannoDor.Core.Services;
using LannoDor.Core.ViewModels.Viewer;
using LannoDor.Core.ViewModels.Viewer.Popovers;
using System.Globalization;
using System.Windows.Input;
using LannoDor.Core.DownloadCacheEx;

namespace LannoDor.Core.ViewModels.PhotosExplorer.Modals
{
    public class PhotoPreviewViewModel : BaseViewModel<PhotoPreviewNavModel>
    {
        readonly ILannoDorFileDownloadCache _downloadCacheService;
        readonly PhotoService _photoService;

        private ICommand _closeCommand;
        /// <summary>
        /// Closes the modal, passing the command's string argument as the result.
        /// </summary>
        public override ICommand CloseCommand => _closeCommand ??
            (_closeCommand = new MvxCommand<string>((location) => Close(location)));



        /// <summary>
        /// Replaced by the list from the navigation model in Prepare.
        /// </summary>
        private ObservableList<IPhotoViewModel> Photos { get; set; } = new ObservableList<IPhotoViewModel>();

        private SimpleLayersViewModel _simpleLayersViewModel = new SimpleLayersViewModel();
        public SimpleLayersViewModel SimpleLayersViewModel
        {
            get => _simpleLayersViewModel;
            set
            {
                SetProperty(ref _simpleLayersViewModel, value);
            }
        }

        /// <summary>
        /// Position of the current photo in the list, or -1 when there is no current photo or it is
        /// not in the list.
        /// </summary>
        public int Index => Photos != null && CurrentPhoto != null ? Photos.IndexOf(CurrentPhoto) : -1;
        public int NbPhotos => Photos != null ? Photos.Count : -1;


        /// <summary>
        /// Shown as one-based. For example, the third of five photos gives Index 2, so the values 3
        /// and 5 fill the localized format.
        /// </summary>
        public string CurrentPhotoString => string.Format(Localize("selectphoto_currentpageformat"), Index + 1, NbPhotos);
        public string PhotoInfoNameString => CurrentPhoto.UploaderName;
        /// <summary>
        /// The photo time is converted to local time and shown in the full date and time pattern of
        /// the current language.
        /// </summary>
        public string PhotoInfoDateString => CurrentPhoto.TakenOn.LocalDateTime.ToString("F", new CultureInfo(CurrentLanguage));


        public PhotoPreviewViewModel(
            PhotoService photoService,
            IDailyReportService dailyReportService,
            ILannoDorFileDownloadCache downloadCacheService)
        {
            _downloadCacheService = downloadCacheService;
            _photoService = photoService;

            // Any change of CurrentPhoto also refreshes every bound property, so Index and
            // NbPhotos update along with the strings raised in the setter.
            Observe(ObservePropertyChanged(nameof(CurrentPhoto)), _ => RaiseAllPropertiesChanged());
        }

        public override void Prepare(PhotoPreviewNavModel parameter)
        {
            CanAnnotatePhoto = parameter.CanAnnotatePhoto;
            Photos = parameter.Photos;
            CurrentPhoto = parameter.CurrentPhoto;
        }

        public override void ViewWillAppear(bool isFirstTime)
        {
            base.ViewWillAppear(isFirstTime);
            SimpleLayersViewModel.ViewWillAppear(isFirstTime);
        }

        public override void ViewWillDisappear()
        {
            // A blank title is discarded rather than kept as an empty value.
            if (string.IsNullOrWhiteSpace(CurrentPhoto.Title))
            {
                CurrentPhoto.DiscardTitle();
            }

            // Annotation tools and other layer views are closed before the layers view model and
            // then the base are told the view is going away.
            SimpleLayersViewModel.CloseOtherViews();
            SimpleLayersViewModel.UnselectAllAnnotationToolsExcept(AnnotationType.None);
            SimpleLayersViewModel.ViewWillDisappear();
            base.ViewWillDisappear();
        }

        public override void ViewClosed()
        {
            // In annotation mode the photo is saved through SaveAnnotatedPhoto instead, so no
            // update is published here.
            if (!CanAnnotatePhoto)
            {
                // We update the photo in case the title was modified while viewing
                UpdateDailyReportPhoto();
            }

            SimpleLayersViewModel.ViewClosed();
            base.ViewClosed();
        }

        private bool _canAnnotatePhoto;
        public bool CanAnnotatePhoto { get => _canAnnotatePhoto; set => SetProperty(ref _canAnnotatePhoto, value); }

        private IPhotoViewModel _currentPhoto;
        public IPhotoViewModel CurrentPhoto
        {
            get => _currentPhoto;
            set
            {
                if (SetProperty(ref _currentPhoto, value))
                {
                    RaisePropertyChanged(nameof(CurrentPhotoString));
                    RaisePropertyChanged(nameof(PhotoInfoNameString));
                    RaisePropertyChanged(nameof(PhotoInfoDateString));
                }
            }
        }

        private ICommand _displayNextPhoto;
        public ICommand DisplayNextPhoto => _displayNextPhoto ??
            (_displayNextPhoto = new MvxCommand(() => DisplayPhoto.Execute(Index + 1)));


        private ICommand _displayPreviousPhoto;
        public ICommand DisplayPreviousPhoto => _displayPreviousPhoto ??
            (_displayPreviousPhoto = new MvxCommand(() => DisplayPhoto.Execute(Index - 1)));

        private ICommand _displayPhoto;
        public ICommand DisplayPhoto
        {
            get
            {
                // Switches to the photo at the given index. CanDisplayPhoto is the command's
                // can-execute check, limiting the index to 0 through NbPhotos - 1. For example,
                // Next on the last of five photos asks for index 5, which fails that check.
                return _displayPhoto ??
                    (_displayPhoto = new MvxCommand<int>((photoIndex) =>
                    {
                        // Paging only happens in view-only mode. While annotating, the current
                        // photo stays fixed.
                        if (!CanAnnotatePhoto)
                        {

                            // We update the photo in case the title was modified while viewing
                            UpdateDailyReportPhoto();

                            // The update for the photo being left is published before CurrentPhoto
                            // moves to the new one.
                            CurrentPhoto = Photos[photoIndex];
                        }
                    }, CanDisplayPhoto));
            }
        }

        private bool CanDisplayPhoto(int photoIndex) => photoIndex >= 0 && photoIndex < NbPhotos;

        private ICommand _shareImageCommand;
        public ICommand ShareImageCommand
        {
            get => _shareImageCommand ??
                (_shareImageCommand = new MvxCommand<object>((originatingView) =>
                {
                    // Uses the cached download of the photo URL if there is one, and otherwise the
                    // photo's local path. If neither names an existing file, nothing is shared.
                    var platformTemporaryImageFilePath = _downloadCacheService.GetLocalFilePath(CurrentPhoto.Url) ?? CurrentPhoto.LocalPath;
                    if (string.IsNullOrEmpty(platformTemporaryImageFilePath) || !System.IO.File.Exists(platformTemporaryImageFilePath))
                    {
                        return;
                    }

                    // WPF gets a share image popover with the file path and a localized sheet
                    // name. Other platforms use the share popover helper.
                    if (DeviceInfo.IsWPF())
                    {
                        var parameters = new { currentViewFilePath = platformTemporaryImageFilePath, sheetName = Localize("fullscreenphoto_sharedimage") };
                        ShowPopoverViewModel<ShareImageViewModel>(originatingView, parameters);
                    }
                    else
                    {
                        ShowShareImagePopoverViewModel(originatingView, platformTemporaryImageFilePath);
                    }
                }));
        }

        private ICommand _saveAnnotatedPhoto;
        public ICommand SaveAnnotatedPhoto => _saveAnnotatedPhoto ??
            (_saveAnnotatedPhoto = new MvxCommand<byte[]>((bytes) =>
            {
                // Ignored unless annotation is allowed.
                if (!CanAnnotatePhoto)
                {
                    return;
                }
                
                // Saves the annotated bytes under the current photo's id and points the photo at
                // the new local image before announcing it.
                var results = _photoService.SavePhoto(bytes, false, false, CurrentPhoto.Id);
                CurrentPhoto.LocalImagePath = results.LocalPath;
                
                _messenger.Publish(new InsertPhotoMessage(this, CurrentPhoto));
            }));

        private void UpdateDailyReportPhoto()
        {
            // A message is published only when the photo reports changes.
            if (CurrentPhoto.HasChanges)
            {
                _messenger.Publish(new UpdatePhotoMessage(this, CurrentPhoto));
            }
        }
    }
}
