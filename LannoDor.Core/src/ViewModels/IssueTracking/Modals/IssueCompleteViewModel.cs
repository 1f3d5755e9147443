/*
 * Modal step for completing an issue that collects an optional comment and a list of photo ids.
 * Done closes with an IssueCompletionInfo holding both values, and Cancel closes with null. If
 * IssueTrackingService.ForceAdditionalInfoOnCompletion is set, Done stays disabled until at least
 * one photo and a non-empty comment are present. Photos are chosen in a nested view model that
 * receives the current ids and returns the new selection.
 */
using MvvmCross;
using LannoDor.Client;
using LannoDor.Core.Extensions;
using LannoDor.Core.Helpers;
using LannoDor.Core.Services;
using LannoDor.Core.ViewModels.IssueTracking.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace LannoDor.Core.ViewModels.IssueTracking.Modals
{
    public class IssueCompleteViewModel : BaseViewModel<IssueModel, IssueCompletionInfo>
    {
        private int _photoCount;
        private string _comment;

        protected IssueTrackingService IssueTrackingService { get; }
        protected ProjectService ProjectService { get; }
        protected AccountService AccountService { get; }

        /// <summary>
        /// Example: with the force flag on, one photo and an empty comment give false, and adding
        /// text gives true. With the flag off, the result is always true.
        /// </summary>
        private bool IsValid =>
            !IssueTrackingService.ForceAdditionalInfoOnCompletion || HasCompletionInfo;

        private bool HasCompletionInfo =>
            PhotoIds.Safe().Any() && !string.IsNullOrEmpty(Comment);

        /// <summary>
        /// Empty string when no photos are selected. For 3 photos, the pluralised "x_photo" format
        /// is filled with 3.
        /// </summary>
        public string PhotosCountFormatted => _photoCount > 0 ? string.Format(LocalizePlural("x_photo", _photoCount), _photoCount) : string.Empty;

        public string Placeholder =>
        IssueTrackingService.ForceAdditionalInfoOnCompletion
            ? Localize("issues_completed_placeholder_mandatory")
            : Localize("issues_completed_placeholder");

        public string PhotosPlaceholder =>
        IssueTrackingService.ForceAdditionalInfoOnCompletion
            ? Localize("issues_completed_photos_placeholder_mandatory")
            : Localize("issues_completed_photos_placeholder");
        public string DonePlaceholder => Localize("done");

        public string Comment
        {
            get => _comment;
            set
            {
                if (SetProperty(ref _comment, value))
                {
                    // The null check is needed because the command is created in InitCommands and
                    // can still be null when this setter runs.
                    DoneCommand?.RaiseCanExecuteChanged();
                }
            }
        }

        IList<Guid> _photoIds = new List<Guid>();
        private IList<Guid> PhotoIds
        {
            get => _photoIds;
            set
            {
                if (SetProperty(ref _photoIds, value))
                {
                    // Safe() lets a null list count as zero photos.
                    _photoCount = _photoIds.Safe().Count();
                    RaisePropertyChanged(nameof(PhotosCountFormatted));
                    DoneCommand?.RaiseCanExecuteChanged();
                }
            }
        }

        public ICommand AddPhotosCommand { get; private set; }
        public ICommand CancelCommand { get; private set; }
        public ICommand DoneCommand { get; private set; }

        public IssueCompleteViewModel()
        {
            ProjectService = Mvx.IoCProvider.Resolve<ProjectService>();
            AccountService = Mvx.IoCProvider.Resolve<AccountService>();
            IssueTrackingService = Mvx.IoCProvider.Resolve<IssueTrackingService>();
        }

        protected override void InitCommands()
        {
            base.InitCommands();
            AddPhotosCommand = CommandFactory.CreateAsyncCommand(AddPhotos);
            DoneCommand = CommandFactory.CreateAsyncCommand(Done, () => IsValid);
            CancelCommand = CommandFactory.CreateAsyncCommand(Cancel);
        }

        private async Task AddPhotos()
        {
            var result = await ShowViewModelWithResult<IssueSelectPhotoCompleteViewModel, IList<Guid>, IList<Guid>>(PhotoIds);
            // A null result, such as from closing the picker without a choice, keeps the previous
            // selection.
            PhotoIds = result ?? PhotoIds;
        }

        private Task Done() => Close(new IssueCompletionInfo { Comment = Comment, PhotoIds = PhotoIds });
        private Task Cancel() => Close(null);

    }
}
