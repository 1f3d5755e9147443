/*
 * Adds photos picked for an issue. Each image result becomes a photo view model tagged with the
 * current account, and the view models are inserted into the shared photo list ordered by capture
 * time. The view is then told to scroll to the top, and the photos are sent to the issue tracking
 * service while a progress indicator shows. The caller gets the same view models that were
 * inserted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LannoDor.Core.Extensions;
using LannoDor.Core.Messages;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.Services;
using LannoDor.Core.Services.Entities;
using LannoDor.Core.ViewModels.Viewer.Popovers;
using LannoDor.Client.Entities;

namespace LannoDor.Core.ViewModels.IssueTracking.Modals
{
    public class IssueSelectPhotoViewModel : IssuePhotoViewModel
    {
        /// <summary>
        /// The delete button shows only while in select mode and only when the user may modify.
        /// </summary>
        public override bool HideDeleteButton => !IsSelectMode || !UserCanModify;
        public override bool HideDoneButton => true;

        public IssueSelectPhotoViewModel(PhotoService photoService, IPhotoManager photoManager, IssueTrackingService issueTrackingService)
            : base(photoService, photoManager, issueTrackingService)
        {
        }

        protected override async Task<IList<SelectablePhotoViewModel>> AddImage(params ImageResult[] imageResults)
        {
            // Null or empty input returns an empty array without touching the photo list, the
            // messenger or the service.
            if (imageResults is null || !imageResults.Any())
            {
                return Array.Empty<SelectablePhotoViewModel>();
            }

            var currentAccountName = CurrentAccount.FullName;
            var photoVms = imageResults.Select(imageResult => PhotoService.CreatePhotoViewModel(imageResult, CurrentAccount.Id, currentAccountName))
                .ToArray();
            // The photos go into the list before the upload is awaited, so they are visible while
            // it runs.
            PhotoService.PhotoViewModels.InsertRangeSorted(photoVms, p => p.TakenOn, true);

            _messenger.Publish(new ShouldScrollMessage(this, ScrollPosition.Top));

            var newPhotos = photoVms
                .Select(photoViewModel =>
                    new Photo(photoViewModel.Id, photoViewModel.UploadedBy, photoViewModel.Description, photoViewModel.TakenOn, ""))
                .ToList();

            using (Progress())
            {
                await IssueTrackingService.AddPhotos(newPhotos);
            }

            return photoVms;
        }
    }
}
