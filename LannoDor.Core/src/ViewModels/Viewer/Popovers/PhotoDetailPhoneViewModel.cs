/*
 * Phone variant of the full-screen photo view model. It re-raises the current-photo properties
 * whenever the photo service reports that CurrentPhoto changed, and adds a command that opens the
 * full-screen photo view for the same photo context.
 */
using System.Windows.Input;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Services;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.Annotations;
using Models.Navigation;
using MvvmCross.Commands;
using LannoDor.Database.Entities;
using LannoDor.Core.DownloadCacheEx;

namespace LannoDor.Core.ViewModels.Viewer.Popovers
{
    public class PhotoDetailPhoneViewModel : FullScreenPhotoViewModel
    {
        public ICommand ShowFullScreenPhotoCommand { get; private set; }

        public PhotoDetailPhoneViewModel(
            IAsyncAlert asyncAlert,
            PhotoService photoService,
            IAnnotationService annotationService,
            ProjectService projectService,
            IssueTrackingService issueTrackingService,
            ILannoDorFileDownloadCache downloadCacheService)
            : base(
                  asyncAlert,
                  photoService,
                  annotationService,
                  projectService,
                  issueTrackingService,
                  downloadCacheService)
        {
            // Subscribing in the constructor means the current-photo properties follow the service
            // from creation. It is skipped when PhotoService is null.
            SubscribeToCurrentPhotoPropertyChanged();
        }

        protected override void InitCommands()
        {
            base.InitCommands();

            ShowFullScreenPhotoCommand = CommandFactory.CreateCommand(ShowFullScreenPhoto);
        }

        private void SubscribeToCurrentPhotoPropertyChanged()
        {
            if (PhotoService != null)
            {
                var propertyObservable = PhotoService.ObservePropertyChanged();
                this.SubscribeWithPersistence(propertyObservable, ObserveCurrentPhotoChanged);
            }
        }

        /// <summary>
        /// Only a change to CurrentPhoto triggers a refresh. Every other property name is ignored.
        /// </summary>
        private void ObserveCurrentPhotoChanged(string propertyName)
        {
            switch (propertyName)
            {
                case nameof(PhotoService.CurrentPhoto):
                    RaiseCurrentPhotoProperties();
                    break;
            }
        }

        private void ShowFullScreenPhoto()
        {
            // Opens the full-screen view with CanAnnotatePhoto set to false. It copies this view
            // model's issue, explorer and annotation flags and the annotation id.
            this.ShowViewModel<FullScreenPhotoViewModel, FullScreenPhotoNavModel>(new FullScreenPhotoNavModel
            {
                CanAnnotatePhoto = false,
                IsInCurrentIssue = IsInCurrentIssue,
                IsInPhotoExplorer = IsInPhotoExplorer,
                IsInAnnotation = IsInAnnotation,
                AnnotationId = AnnotationId
            });
        }
    }
}
