using MvvmCross.Commands;
using Models.Navigation;
using LannoDor.Client.Entities.IssueTracking;
using LannoDor.Core.Extensions;
using LannoDor.Core.Messages.Issues;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Windows.Input;
using LannoDor.Client;

namespace LannoDor.Core.ViewModels.IssueTracking.Modals;

/// <summary>
/// Single-choice location picker with search. In edit mode, a tap opens the location editor instead
/// of changing the selection.
/// </summary>
public class IssueSelectLocationModalViewModel : BaseIssueTrackingViewModel
{
    private IEnumerable<SelectableIssueListItemViewModel> _allLocations;

	private ObservableList<SelectableIssueListItemViewModel> _locations = new ObservableList<SelectableIssueListItemViewModel>();
	
	private string _searchQuery;

	private ICommand _itemSelected;

	private bool _isEditing;
	
	private IMvxCommand _createLocationCommand;
	
	private ICommand _deleteLocationCommand;
	
	private IMvxCommand _okCommand;
	
	private IMvxCommand _toggleEditingMode;

    /// <summary>
    /// The whole list is rebuilt whenever the service's location collection changes. This relies on
    /// that collection being an ObservableCollection, or the cast throws.
    /// </summary>
    public IssueSelectLocationModalViewModel()
	{
		//Set Initial Values
		SetItems();

        //Subscribe Events
		//reset each time
		this.SubscribeWithPersistence(Observable.FromEventPattern<System.Collections.Specialized.NotifyCollectionChangedEventHandler, System.Collections.Specialized.NotifyCollectionChangedEventArgs>(
			h => IssueTrackingService.IssueLocations.CollectionChanged += h,
			h => IssueTrackingService.IssueLocations.CollectionChanged -= h),
			obj => SetItems());
		
		//Subscribe to changes
		_messenger.SubscribeOnMainThread<IssueLocationUpdatedMessage>(message => UpdateIssueLocation(message.IssueLocation)).DisposeWith(Subscriptions);
		// A newly added location becomes the only selected item.
		_messenger.SubscribeOnMainThread<IssueLocationAddedMessage>(message => SelectIssueLocation(message.IssueLocation)).DisposeWith(Subscriptions);
	}

	public ObservableList<SelectableIssueListItemViewModel> Locations 
	{
		get => _locations;
		set => SetProperty(ref _locations, value);
	}

	public string SearchQuery
	{
		get => _searchQuery;
		set
		{
			if (SetProperty(ref _searchQuery, value))
				RefreshItems();
		}
	}

	/// <summary>
	/// Filters by case-insensitive substring match on the title. A null or empty query shows every
	/// location.
	/// </summary>
	private void RefreshItems()
	{
		var locations = (_allLocations).Safe();

		//filter
		var items = string.IsNullOrEmpty(_searchQuery) ? locations : locations.Where(s => s.Title.IndexOf(_searchQuery, StringComparison.OrdinalIgnoreCase) >= 0);

		//insert
		Locations.ReplaceAll(items);
	}
	
	/// <summary>
	/// Renames in place, so the selection and the filter are kept. Locations filtered out of view
	/// are not updated.
	/// </summary>
	private void UpdateIssueLocation(IssueLocation updatedIssueLocation)
	{
		var itemToUpdate = Locations.FirstOrDefault(x => x.Id == updatedIssueLocation.Id);
		if (itemToUpdate != null)
		{
			itemToUpdate.Title = updatedIssueLocation.Title;
		}
	}

	/// <summary>
	/// Uses the local IssueLocation owned by the IssueService.
	/// DOESNT USE THE DATA OBJECT IN THIS VIEW MODEL, BECAUSE THAT ONE IS NOT TRACKING!
	/// </summary>
	private void SelectIssueLocation(IssueLocation issueLocation)
	{
		foreach (var item in _allLocations.Safe())
		{
			item.Selected = item.Id == issueLocation.Id;
		}
	}
	
	/// <summary>
	/// Outside edit mode, tapping toggles the item and clears every other one. Tapping the selected
	/// item again leaves nothing selected.
	/// </summary>
	public ICommand ItemSelected => _itemSelected ?? (_itemSelected = new MvxCommand<SelectableIssueListItemViewModel>(item =>
	{
		if (IsEditing)
		{
			// The editor receives a copy of the location, not the list item.
			var issueLocation = new IssueLocation
			{
				Id = item.Id,
				Title = item.Title,
				ProjectId = item.ProjectId
			};
			ShowViewModel<EditIssueListModalViewModel, EditIssueListModalNavModel>(new EditIssueListModalNavModel
			{
				Value = issueLocation.Serialize(),
				Mode = IssueListModalMode.Location,
				IsEditing = true
			});
		}
		else
		{
			item.Selected = !item.Selected;
			foreach (var selectableItem in _allLocations.Safe())
			{
				//if it is the current item and it is being selected we dont need update it since it is what we just set
				if (selectableItem == item && item.Selected) continue;

				//user only needs to see check on one...
				selectableItem.Selected = false;
			}
		}
	}));

	/// <summary>
	/// Leaving the view while editing switches edit mode off first.
	/// </summary>
	public override void ViewWillDisappear()
	{
		base.ViewWillDisappear();
		
		//If we are in edit mode and this window closes, just go back as we are kinda hijacking this close function
		if (IsEditing)
		{
			ToggleEditingMode.ExecuteIfPossible();
		}
	}

	public bool IsEditing
	{
		get => _isEditing;
		set => SetProperty(ref _isEditing, value);
	}

	public string EditingTitle => IsEditing ? Localize("done") : Localize("edit");

	public IMvxCommand CreateLocationCommand => _createLocationCommand ?? (_createLocationCommand = new MvxCommand(() =>
	{
		ShowViewModel<EditIssueListModalViewModel, EditIssueListModalNavModel>(new EditIssueListModalNavModel
		{
			Mode = IssueListModalMode.Location
		});
	}));
	
	/// <summary>
	/// Deletes only after confirmation and only if the location still exists in the service. The
	/// list refreshes through the collection-changed subscription.
	/// </summary>
	public ICommand DeleteLocationCommand => _deleteLocationCommand ?? (_deleteLocationCommand = new MvxAsyncCommand<SelectableIssueListItemViewModel>(async item =>
	{
		var shouldDelete = await AsyncAlert.ShowSystem(Localize("issues_location_delete_title"), Localize("issues_location_delete_message"), Localize("delete"), Localize("cancel"));
		if (shouldDelete)
		{
			var issueLocationToDelete = IssueTrackingService.IssueLocations.FirstOrDefault(il => il.Id == item.Id);
			if (issueLocationToDelete != null)
			{
				await IssueTrackingService.DeleteIssueLocation(issueLocationToDelete);
			}
		}
	}));
	
	/// <summary>
	/// With nothing selected, the new value is null, which clears the issue's location when it had
	/// one. In edit mode, a successful save only leaves edit mode and does not close.
	/// </summary>
	public IMvxCommand OkCommand => _okCommand ?? (_okCommand = new MvxAsyncCommand(async () =>
	{
		var newValue = _allLocations.Safe().FirstOrDefault(u => u.Selected)?.Id;
		var oldValue = IssueTrackingService.CurrentIssue.IssueLocation?.Id;
				
		//If value has changed
		var success = (newValue == oldValue);
		if (!success)
		{
			using (Progress(true))
			{
				success = await IssueTrackingService.UpdateCurrentIssue("LocationId", newValue, oldValue);
			}
		}

		//update and close only if success
		if (success)
		{
			if (IsEditing)
			{
				ToggleEditingMode.Execute();
			}
			else
			{
				//all good - close
				await NavigationService.Close(this);
			}
		}
	}));
	
	/// <summary>
	/// Use this command to change editing behavior when observing <PersonSelectedItemView/> views
	/// A linked bool and this command are the only requirements for this
	/// </summary>
	public IMvxCommand ToggleEditingMode => _toggleEditingMode ?? (_toggleEditingMode = new MvxCommand<IssueItemViewModel>(item =>
	{
		// Users who cannot manage locations never enter edit mode.
		if (IssueTrackingService.CanManageLocation)
		{
			IsEditing = !IsEditing;
			RaisePropertyChanged("EditingTitle");
		}
	}));

	private void SetItems()
	{
		// Item view models are created once per collection change, so a search refresh keeps the
		// user's selection.
		_allLocations = IssueTrackingService.IssueLocations.Select(issueLocation => new SelectableIssueListItemViewModel(issueLocation, IssueTrackingService.CurrentIssue?.IssueLocation?.Id == issueLocation.Id)).ToList();
	    RefreshItems();
	}
}
