/*
 * Lets the user pick the type of the current issue and, when permitted, manage the list of types.
 * Types mirrors IssueTrackingService.IssueTypes and is rebuilt by SetItems at construction and on
 * every change to that collection. Messenger subscriptions rename a changed type and move the
 * selection to a newly added type. IsEditing switches ItemSelected from selecting to opening the
 * edit modal. OkCommand saves the choice and then either leaves editing mode or closes.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Reactive.Linq;
using System.Windows.Input;
using MvvmCross.Commands;
using Models.Navigation;
using LannoDor.Core.Extensions;
using LannoDor.Core.Messages;
using LannoDor.Client.Entities.IssueTracking;
using LannoDor.Core.ViewModels.Viewer.Popovers;

namespace LannoDor.Core.ViewModels.IssueTracking.Modals;

public class IssueSelectTypeModalViewModel : BaseIssueTrackingViewModel
{
    private ICommand _itemSelected;

    private bool _isEditing;
    private IMvxCommand _createTypeCommand;
    private ICommand _deleteTypeCommand;
    private IMvxCommand _okCommand;
    private ObservableList<SelectableIssueListItemViewModel> _types = new();
    private IMvxCommand _toggleEditingMode;

    public IssueSelectTypeModalViewModel()
    {
        // Filled before subscribing, so the list is populated even if the service collection never
        // changes.
        SetItems();

        SubscribeWithPersistence(
            Observable.FromEventPattern<NotifyCollectionChangedEventHandler, NotifyCollectionChangedEventArgs>(
                h => IssueTrackingService.IssueTypes.CollectionChanged += h,
                h => IssueTrackingService.IssueTypes.CollectionChanged -= h),
            obj => SetItems());

        _messenger.SubscribeOnMainThread<IssueListUpdatedMessage>(
                message => UpdateIssueType(message.IssueType))
            .DisposeWith(Subscriptions);

        _messenger.SubscribeOnMainThread<IssueListAddedMessage>(
                message => SelectIssueType(message.IssueType))
            .DisposeWith(Subscriptions);
    }

    private void UpdateIssueType(IssueType updatedIssueType)
    {
        // Update type name in case it was changed.
        var selected =
            Types.FirstOrDefault(x => x.Id == updatedIssueType.Id);
        // A message for a type with no matching Id in Types is ignored.
        if (selected != null)
        {
            selected.Title = updatedIssueType.Title;
        }
    }

    private void SelectIssueType(IssueType addedIssueType)
    {
        // When adding a new type, it will be selected automatically.
        // We also want to make sure the other one no longer is.
        foreach (var type in Types)
        {
            // Every item's Selected is reassigned, so only the added type ends selected, or none
            // if no item has its Id.
            type.Selected = type.Id == addedIssueType.Id;
        }
    }

    public ObservableList<SelectableIssueListItemViewModel> Types
    {
        get => _types;
        set => SetProperty(ref _types, value);
    }

    public ICommand ItemSelected => _itemSelected ??= new MvxCommand<SelectableIssueListItemViewModel>(
        item =>
        {
            if (IsEditing)
            {
                // In editing mode a tap opens the edit modal for this type, passed serialized with
                // IsEditing set, instead of changing the selection.
                var type = new IssueType
                {
                    Id = item.Id,
                    Title = item.Title,
                    ProjectId = item.ProjectId
                };
                ShowViewModel<EditIssueListModalViewModel, EditIssueListModalNavModel>(
                    new EditIssueListModalNavModel
                    {
                        Value = type.Serialize(),
                        Mode = IssueListModalMode.Type,
                        IsEditing = true,
                    });
                return;
            }

            // Tapping the selected item deselects it, so no type may be selected; OkCommand then
            // sends a null TypeId.
            item.Selected = !item.Selected;

            foreach (var l in Types)
            {
                if (l == item && item.Selected)
                {
                    continue;
                }

                l.Selected = false;
            }
        });

    public override void ViewWillDisappear()
    {
        base.ViewWillDisappear();

        // If modal closed while editing, automatically get out of editing mode.
        if (IsEditing)
        {
            // Closing the modal while editing switches editing mode off through the same command
            // that refreshes EditingTitle.
            ToggleEditingMode.ExecuteIfPossible();
        }
    }

    public bool IsEditing
    {
        get => _isEditing;
        set => SetProperty(ref _isEditing, value);
    }

    /// <summary>
    /// This is computed, so ToggleEditingMode raises its change by hand after flipping IsEditing.
    /// </summary>
    public string EditingTitle => IsEditing ? Localize("done") : Localize("edit");

    public IMvxCommand CreateTypeCommand => _createTypeCommand ??= new MvxCommand(() =>
    {
        ShowViewModel<EditIssueListModalViewModel, EditIssueListModalNavModel>(
            new EditIssueListModalNavModel
            {
                Mode = IssueListModalMode.Type
            });
    });

    public ICommand DeleteTypeCommand => _deleteTypeCommand ??= new MvxAsyncCommand<SelectableIssueListItemViewModel>(
        async item =>
        {
            // The user must confirm first; cancelling returns without deleting anything.
            var shouldDelete = await AsyncAlert.ShowSystem(
                Localize("issues_list_delete_title"),
                Localize("issues_list_delete_message"),
                Localize("delete"),
                Localize("cancel"));
            if (!shouldDelete)
            {
                return;
            }

            // The type is looked up in the service list by Id; if it is no longer there, nothing
            // is deleted.
            var issueToDelete = IssueTrackingService.IssueTypes.FirstOrDefault(iL => iL.Id == item.Id);
            if (issueToDelete is null)
            {
                return;
            }

            await IssueTrackingService.DeleteIssueType(issueToDelete);
        });

    public IMvxCommand OkCommand => _okCommand ??= new MvxAsyncCommand(
        async () =>
        {
            var newValue = Types.FirstOrDefault(u => u.Selected)?.Id;
            var oldValue = IssueTrackingService.CurrentIssue.IssueType?.Id;

            // An unchanged selection counts as success without calling the service; for example,
            // none selected on an issue with no type.
            var success = newValue == oldValue;

            if (!success)
            {
                using (Progress())
                {
                    success = await IssueTrackingService.UpdateCurrentIssue("TypeId", newValue, oldValue);
                }
            }

            if (success)
            {
                // In editing mode a successful OK only ends editing and keeps the modal open.
                if (IsEditing)
                {
                    ToggleEditingMode.Execute();
                }
                else
                {
                    await NavigationService.Close(this);
                }
            }
        });

    /// <summary>
    /// The toggle does nothing unless the service allows managing issue lists, so IsEditing stays
    /// false for users without that right.
    /// </summary>
    public IMvxCommand ToggleEditingMode => _toggleEditingMode ??= new MvxCommand<IssueItemViewModel>(item =>
    {
        if (IssueTrackingService.CanManageIssueLists)
        {
            IsEditing = !IsEditing;
            RaisePropertyChanged(() => EditingTitle);
        }
    });

    private void SetItems()
    {
        // Selection is seeded from the issue's saved type, so each rebuild discards any selection
        // the user has made here but not saved.
        var types = IssueTrackingService.IssueTypes.Select(issueType =>
            new SelectableIssueListItemViewModel(issueType, IssueTrackingService.CurrentIssue?.IssueType?.Id == issueType.Id));

        // Clearing and refilling keeps the same collection instance, so anything bound to Types
        // stays attached without a property change.
        Types.Clear();
        Types.AddRange(types);
    }
}
