/*
 * Serves as the abstract base for issue photo modals. The constructor takes the project from the
 * current issue, Prepare stores the issue id, and Initialize loads photos into PhotoService. The
 * add and take commands pass picked images to the subclass's AddImage and may open the annotator
 * on a returned row. Delete asks for confirmation, deletes on the server, then removes rows and
 * local files. ViewDestroy cancels a still-pending CloseCompletionSource so any awaiter resumes.
 */
using System.Windows.Input;
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using LannoDor.Core.Extensions;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.Services;
using LannoDor.Core.Services.Entities;
using LannoDor.Core.ViewModels.Viewer.Popovers;
using ProjectRole = LannoDor.Client.Entities.ProjectRole;

namespace LannoDor.Core.ViewModels.IssueTracking.Modals;

public abstract partial class IssuePhotoViewModel : BasePhotoViewModel, IMvxViewModel<Guid?>
{
	protected IPhotoManager PhotoManager { get; }

	protected IssueTrackingService IssueTrackingService { get; }

	public TaskCompletionSource<object>? CloseCompletionSource { get; set; }

	public IssuePhotoViewModel(PhotoService photoService,
		IPhotoManager photoManager,
		IssueTrackingService issueTrackingService)
		: base(photoService)
	{
		PhotoManager = photoManager;
		IssueTrackingService = issueTrackingService;
		// ProjectId is fixed at construction, so CurrentIssue must already be set when this view
		// model is created.
		ProjectId = IssueTrackingService.CurrentIssue.Project.Id;
	}

	public void Prepare(Guid? parameter)
	{
		IssueId = parameter;
	}

	public override async Task Initialize()
	{
		await base.Initialize();
		await PhotoService.InitPhotosAndTitleAndReadOnly(ProjectId);

		// UserCanModify is computed from CurrentIssue and has no backing field, so the view is
		// told to read it again once loading finishes.
		await RaisePropertyChanged(() => UserCanModify);
	}

	public override void ViewDestroy(bool viewFinishing = true)
	{
		// Only a pending source is cancelled; a completed or faulted one is left as it is.
		if (CloseCompletionSource is { Task.IsCompleted: false, Task.IsFaulted: false })
		{
			CloseCompletionSource?.TrySetCanceled();
		}
		base.ViewDestroy(viewFinishing);
	}

	/// <summary>
	/// Adds the picked images to the photo list and to the current issue; returns the new rows.
	/// </summary>
	protected abstract Task<IList<SelectablePhotoViewModel>> AddImage(params ImageResult[] imageResults);

	public Guid? IssueId { get; set; }
	public Guid ProjectId { get; set; }

	/// <summary>
	/// Editing is allowed for any project role above NoAccess, or for the issue's owner or
	/// assignee.
	/// </summary>
	public override bool UserCanModify => IssueTrackingService.CurrentIssue.Project.ProjectRole > ProjectRole.NoAccess
		|| IssueTrackingService.CurrentIssue.IsOwner
		|| IssueTrackingService.CurrentIssue.IsAssignee;

	#region Commands

	private ICommand? _addPhotos;
	public override ICommand AddPhotos => _addPhotos ?? (_addPhotos = new MvxAsyncCommand<object?>(async (originatingView) =>
	{
		ImageResult[]? imageResult = await PhotoService.SelectNewPhotos(originatingView);

		if (imageResult == null)
		{
			return;
		}
		// A null or empty selection ends the command with no change. Only the first result decides
		// whether to annotate, but every result goes to AddImage.
		ImageResult? result = imageResult.ElementAtOrDefault(0);
		
		if (result == null)
		{
			return;
		}

		IList<SelectablePhotoViewModel> photos = await AddImage(imageResult);

		// The annotator opens on the last row AddImage returned, and only for a camera photo
		// flagged for editing.
		if (result.IsPhotoFromCamera && result.ShouldEdit)
		{
			DisplayFullScreenAndAnnotate.ExecuteIfPossible(photos.Last());
		}
	}, _ => UserCanModify));

	private ICommand? _selectPhotos;
	public override ICommand? SelectPhotos => _selectPhotos ?? (_selectPhotos = new MvxAsyncCommand(async () =>
	{
		ImageResult[] imageResult = await PhotoService.SelectNewPhoto();
		await AddImage(imageResult);
	}));

	private ICommand? _takePhotos;
	public override ICommand? TakePhotos => _takePhotos ?? (_takePhotos = new MvxAsyncCommand(async () =>
	{
		ImageResult? imageResult = await PhotoService.TakeNewPhoto();
		
		if (imageResult == null)
		{
			return;
		}

		IList<SelectablePhotoViewModel> photos = await AddImage(imageResult);

		if (imageResult.IsPhotoFromCamera && imageResult.ShouldEdit)
		{
			DisplayFullScreenAndAnnotate.ExecuteIfPossible(photos.Last());
		}
	}));

	private ICommand? _deletePhotos;
	public override ICommand? DeletePhotos => _deletePhotos ?? (_deletePhotos = new MvxAsyncCommand(async () =>
	{
		// Selected rows are collected before any dialog, so nothing selected means no confirmation
		// is shown.
		List<SelectablePhotoViewModel> photosToRemove = PhotoService.PhotoViewModels.Where(vm => vm.Selected).ToList();

		if (!photosToRemove.Any())
		{
			return;
		}

		// The plural key picks the wording for the count, then the count is inserted; for 3
		// photos, the plural form receives 3 and is placed into the confirmation message.
		string nbPhotosString = string.Format(LocalizePlural("x_photo", photosToRemove.Count), photosToRemove.Count);
		string message = string.Format(Localize("delete_photo_confirmation"), nbPhotosString);
		bool shouldContinue = await AsyncAlert.ShowSystem(Localize("delete_photo_title"), message, Localize("yes"), Localize("no"));

		if (!shouldContinue)
		{
			return;
		}

		Cancel.Execute();
		using (Progress(false, true, "issues_photo_deleting"))
		{
			// Rows and local files are removed only after the server deletion completes, so a
			// failing call leaves the list and the files as they were.
			await IssueTrackingService.DeletePhotos(photosToRemove.Select(p => p.Id).ToArray());

			foreach (SelectablePhotoViewModel photo in photosToRemove)
			{
				PhotoService.PhotoViewModels.Remove(photo);
				PhotoManager.DeleteFile(photo.LocalPath);
			}
		}
	}));

	protected override void ShowPhotoFullScreen(SelectablePhotoViewModel photo, bool canAnnotatePhoto = false)
	{
		// Annotation needs both the caller's request and UserCanModify; either one false opens a
		// view-only screen.
		PhotoService.CurrentPhoto = photo;
		ShowPhotoFullScreenViewModel(new()
		{
			CanAnnotatePhoto = canAnnotatePhoto && UserCanModify,
			IsInAnnotation = false,
			IsInCurrentIssue = true
		});
	}

	#endregion Commands
}
