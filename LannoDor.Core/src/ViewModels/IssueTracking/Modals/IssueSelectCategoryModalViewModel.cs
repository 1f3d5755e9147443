/*
 * Drives a modal for choosing the current issue's category and, in editing mode, for managing the
 * project's categories. The list is rebuilt from IssueTrackingService.IssueCategories whenever
 * that collection changes. Messenger messages update titles in place or select a newly added
 * category. Outside editing mode a tap selects one category only. OkCommand writes the chosen
 * category to the current issue, and leaves editing mode or closes the modal.
 */
using System.Collections.Specialized;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Windows.Input;
using MvvmCross.Commands;
using MvvmCross.Plugin.Messenger;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.IssueTracking;
using LannoDor.Core.Extensions;
using LannoDor.Core.Messages;
using LannoDor.Core.ViewModels.IssueTracking.Modals;

namespace LannoDor.Core.ViewModels.IssueTracking.Modals;

public class IssueSelectCategoryModalViewModel : BaseIssueTrackingViewModel
{
    private ObservableList<SelectableIssueListItemViewModel> _categories = new();
    public ObservableList<SelectableIssueListItemViewModel> Categories
    {
        get => _categories;
        set
        {
            SetProperty(ref _categories, value);
        }
    }

    private ICommand _itemSelected;

    public ICommand ItemSelected =>
        _itemSelected ??= new MvxCommand<SelectableIssueListItemViewModel>(item =>
        {
            // In editing mode a tap opens the edit modal for that category, passing a serialized
            // copy built from the list item, instead of changing the selection.
            if (IsEditing)
            {
                var category = new IssueCategory
                {
                    Id = item.Id,
                    Title = item.Title,
                    Acronym = item.Acronym,
                    ProjectId = item.ProjectId
                };
                this.ShowViewModel<EditIssueListModalViewModel, global::Models.Navigation.EditIssueListModalNavModel>(new()
                {
                    Mode = IssueListModalMode.Category,
                    Value = category.Serialize(),
                    IsEditing = true
                });
            }
            else
            {
                // Tapping a category that is already selected does nothing, so one category always
                // stays selected once chosen.
                if (item.Selected)
                {
                    return;
                }

                item.Selected = !item.Selected;
                foreach (var other in Categories)
                {
                    // item.Selected is true at this point, so the condition clears every other
                    // category and keeps single selection.
                    if (other != item || !item.Selected)
                    {
                        other.Selected = false;
                    }
                }
            }
        });
    
    public IssueSelectCategoryModalViewModel()
    {
        // Each rebuild sets Selected from the current issue's category, so a choice not yet saved
        // is lost when the collection changes.
        SetItems();

        this.SubscribeWithPersistence(
            Observable.FromEventPattern<NotifyCollectionChangedEventHandler, NotifyCollectionChangedEventArgs>(
                handler => IssueTrackingService.IssueCategories.CollectionChanged += handler,
                handler => IssueTrackingService.IssueCategories.CollectionChanged -= handler),
            obj => SetItems());

        _messenger
            .SubscribeOnMainThread<IssueCategoryUpdatedMessage>(message => UpdateCategory(message.Category))
            .DisposeWith(Subscriptions);

        // A category created from this modal becomes the selection straight away.
        _messenger
            .SubscribeOnMainThread<IssueCategoryAddedMessage>(message => SelectCategory(message.Category))
            .DisposeWith(Subscriptions);
    }

    void UpdateCategory(IssueCategory updatedCategory)
    {
        var existing = Categories.FirstOrDefault(x => x.Id == updatedCategory.Id);
        if(existing != null)
        {
            existing.Acronym = updatedCategory.Acronym;
            existing.Title = updatedCategory.Title;
        }
    }

    void SelectCategory(IssueCategory category)
    {
        foreach(var existing in Categories)
        {
            existing.Selected = existing.Id == category.Id; 
        }
    }

    public override void ViewWillDisappear()
    {
        base.ViewWillDisappear();

        // Editing mode is turned off whenever the view goes away, so it does not carry over to the
        // next time the modal opens.
        if (IsEditing)
        {
            ToggleEditingMode.ExecuteIfPossible();
        }
    }

    private bool _isEditing;
    public bool IsEditing
    {
        get => _isEditing;
        set => SetProperty(ref _isEditing, value);
    }

    /// <summary>
    /// This is computed and is not raised by the IsEditing setter, so ToggleEditingMode raises it
    /// by hand.
    /// </summary>
    public string EditingTitle => IsEditing ? Localize("done") : Localize("edit");

    private MvxCommand _createCategoryCommand;

    public IMvxCommand CreateCategoryCommand =>
        _createCategoryCommand ??= new MvxCommand(() =>
        {
            this.ShowViewModel<EditIssueListModalViewModel, global::Models.Navigation.EditIssueListModalNavModel>(new()
            {
                Mode = IssueListModalMode.Category
            });
        });

    private ICommand _deleteCategoryCommand;
    public ICommand DeleteCategoryCommand =>
        _deleteCategoryCommand ??= new MvxAsyncCommand<SelectableIssueListItemViewModel>(async item =>
        {
            var shouldDelete = await AsyncAlert.ShowSystem(Localize("issues_category_delete_title"),
                Localize("issues_category_delete_message"), Localize("delete"), Localize("cancel"));
            if (shouldDelete)
            {
                using (Progress(true, true))
                {
                    // The item is looked up again in the service collection by Id. Nothing is
                    // deleted if it is no longer there.
                    var category = IssueTrackingService.IssueCategories.FirstOrDefault(ic => ic.Id == item.Id);
                    if (category != null)
                    {
                        await IssueTrackingService.DeleteIssueCategory(category);
                    }
                }
            }
        }, allowConcurrentExecutions: false);

    private IMvxCommand _okCommand;
    public IMvxCommand OkCommand =>
        _okCommand ??= new MvxAsyncCommand(async () =>
        {
            // OkCommand refuses to continue without a selection and shows an alert.
            if (Categories.None(u => u.Selected))
            {
                await AsyncAlert.ShowSystem(Localize("issues_nocategory_selected_title"), Localize("issues_nocategory_selected_message"), Localize("ok"));
                return;
            }

            var newValue = Categories.FirstOrDefault(u => u.Selected)?.Id;
            var oldValue = IssueTrackingService.CurrentIssue.Category.Id;

            // An unchanged category counts as success, so no update is sent to the service.
            var success = newValue == oldValue;
            if (!success)
            {
                using (Progress(true, true))
                {
                    success = await IssueTrackingService.UpdateCurrentIssue(nameof(Issue.CategoryId), newValue, oldValue);

                }
            }

            if (success)
            {
                // In editing mode a successful save only leaves editing mode and the modal stays
                // open. Otherwise the modal closes.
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

    private IMvxCommand _toggleEditingMode;

    public IMvxCommand ToggleEditingMode =>
        _toggleEditingMode ??= new MvxCommand<IssueItemViewModel>((item) =>
        {
            // Users without CanManageIssueCategories cannot enter editing mode.
            if (IssueTrackingService.CanManageIssueCategories)
            {
                IsEditing = !IsEditing;

                RaisePropertyChanged(() => EditingTitle);
            }
        });

    private void SetItems()
    {
        var newItems = IssueTrackingService.IssueCategories
            .Select(issueCategory => new SelectableIssueListItemViewModel(issueCategory, IssueTrackingService.CurrentIssue?.Category?.Id == issueCategory.Id));

        // Clear followed by AddRange replaces every item, so existing item instances and their
        // state are discarded.
        Categories.Clear();
        Categories.AddRange(newItems);
    }
}
