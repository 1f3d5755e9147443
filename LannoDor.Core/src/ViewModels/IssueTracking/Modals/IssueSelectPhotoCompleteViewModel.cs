/*
 * Shows the project's photos in select mode with the passed photo IDs pre-checked, and returns the
 * IDs the user leaves checked. Prepare stores the incoming IDs, and Initialize loads photos
 * through PhotoService before applying that selection, so Prepare has to run first. Photos is
 * PhotoService's own collection, so images added here appear at the top of that shared list and
 * are then uploaded through IssueTrackingService.
 */
using MvvmCross.Commands;
using LannoDor.Client.Entities;
using LannoDor.Core.MvxFix;
using LannoDor.Core.Extensions;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.Services;
using LannoDor.Core.ViewModels.Viewer;
using LannoDor.Core.ViewModels.Viewer.Popovers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace LannoDor.Core.ViewModels.IssueTracking.Modals;

public class IssueSelectPhotoCompleteViewModel : IssuePhotoViewModel, IMvxViewModel<IList<Guid>, IList<Guid>>
{
	private IList<Guid> _selectedPhotos;
	
	private ICommand _closeCommand;
	
	private ICommand _itemSelected;
	
	public override bool HideDeleteButton => true;

	public override bool HideDoneButton => false;

	public override bool HideSelectModeButtons => true;

	public override bool HideViewModeButtons => false;

	public ICommand DoneCommand { get; private set; }

	/// <summary>
	/// Closing returns null rather than a list, so callers can tell a cancel apart from an empty
	/// selection.
	/// </summary>
	public override ICommand CloseCommand => _closeCommand ?? (_closeCommand = new MvxCommand(async () => await Close(null), null));

	public ICommand ItemSelected => _itemSelected ?? (_itemSelected = new MvxCommand<SelectablePhotoViewModel>(item =>
	{
		item.Selected = !item.Selected;
	}));

	public override ObservableList<SelectablePhotoViewModel> Photos => PhotoService.PhotoViewModels;

	public IssueSelectPhotoCompleteViewModel(PhotoService photoService, IPhotoManager photoManager, IssueTrackingService issueTrackingService) : base(photoService, photoManager, issueTrackingService)
	{
	}

	protected override void InitCommands()
	{
		base.InitCommands();
		DoneCommand = CommandFactory.CreateAsyncCommand(Done);
	}

	public override void Prepare(IList<Guid> selectedPhotos)
	{
		// A null input becomes an empty list, so the membership check in Initialize has something
		// to query and starts with nothing checked.
		_selectedPhotos = selectedPhotos ?? new List<Guid>();
	}

	public override async Task Initialize()
	{
		await base.Initialize();

		await PhotoService.InitPhotosAndTitleAndReadOnly(ProjectId);
		await RaisePropertyChanged(() => UserCanModify);

		IsSelectMode = true;

		foreach (var vm in Photos)
		{
			vm.InSelectMode = true;
			// Each photo is checked only if its Id appears in the incoming list; IDs with no
			// matching photo are silently dropped.
			vm.Selected = _selectedPhotos.Any(photoId => vm.Id == photoId);
		}
	}

	private async Task Done()
	{
		// If PhotoService or its list is null, the result is null, the same as a cancel.
		await Close(PhotoService?.PhotoViewModels?.Where(vm => vm.Selected).Select(x => x.Id).ToList());
	}

	protected override async Task<IList<SelectablePhotoViewModel>> AddImage(params LannoDor.Core.Services.Entities.ImageResult[] imageResults)
	{
		// Null or empty input returns an empty array without touching the photo list or uploading.
		if (imageResults?.Any() != true) return Array.Empty<SelectablePhotoViewModel>();

		//current users name
		var currentAccountName = CurrentAccount.FullName;
		
		//create photo view model
		var viewModels = imageResults.Select(imageResult => PhotoService.CreatePhotoViewModel(imageResult, CurrentAccount.Id, currentAccountName, true)).ToArray();
	
		//Display new photo
		PhotoService.PhotoViewModels.InsertRange(0, viewModels);
		
		//inform so we can scroll top
		_messenger.Publish(new Messages.ShouldScrollMessage(this, Messages.ScrollPosition.Top));
		
		//create photo
		var newPhotos = viewModels.Select(photoViewModel => new Photo(photoViewModel.Id, photoViewModel.UploadedBy, photoViewModel.Description, photoViewModel.TakenOn, "")).ToList();
		
		//Show Loading
		using (Progress(true))
		{
			//upload photos
			await IssueTrackingService.AddPhotos(newPhotos);
		}

		// The upload call has finished by the time the new view models are returned.
		return viewModels;
	}
}
