/*
 * Lets the user pick one value of a single custom field for the current issue, and in edit mode
 * create, rename or delete that field's values. The field id from Prepare drives SetItems, which
 * builds the full item list from the service's values and the issue's relations. RefreshItems then
 * narrows that list by SearchQuery into CustomValues. The service collection and two messenger
 * messages keep the list current while the modal is open. OkCommand compares the selected id with
 * the issue's existing relation and writes only when they differ.
 */
using MvvmCross.Commands;
using LannoDor.Client;
using LannoDor.Client.Entities.IssueTracking;
using LannoDor.Core.Extensions;
using LannoDor.Core.Messages.Issues;
using Models.Navigation;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace LannoDor.Core.ViewModels.IssueTracking.Modals
{
    public class IssueSelectCustomFieldModalViewModel : BaseIssueTrackingViewModel<Guid>
    {
        /// <summary>
        /// Set in Prepare; every filter, lookup and new relation below keys on it, so Prepare must
        /// run before SetItems and the commands.
        /// </summary>
        private Guid? _customFieldId;
        /// <summary>
        /// Full unfiltered item list for the field; selection lives on these items, and
        /// CustomValues holds a filtered subset of the same instances.
        /// </summary>
        private IEnumerable<SelectableIssueListItemViewModel> _allCustomValues;
        private string _searchQuery;
        private ObservableList<SelectableIssueListItemViewModel> _customValues = new ObservableList<SelectableIssueListItemViewModel>();

        public IssueSelectCustomFieldModalViewModel()
        {
            // Any change to the service's value collection rebuilds the whole list, so selection
            // is re-read from the issue and any unsaved pick is lost.
            this.SubscribeWithPersistence(
                Observable.FromEventPattern<System.Collections.Specialized.NotifyCollectionChangedEventHandler, System.Collections.Specialized.NotifyCollectionChangedEventArgs>(
                    h => IssueTrackingService.IssueCustomValues.CollectionChanged += h,
                    h => IssueTrackingService.IssueCustomValues.CollectionChanged -= h),
                _ => SetItems());

            // A rename changes only the title of an item already in the visible list; items hidden
            // by the search keep their old title until the next rebuild.
            _messenger.SubscribeOnMainThread<IssueCustomValueUpdatedMessage>(message => UpdateIssueCustomValue(message.IssueCustomValue))
                .DisposeWith(Subscriptions);
            // A newly created value becomes the only selected item.
            _messenger.SubscribeOnMainThread<IssueCustomValueAddedMessage>(message => SelectIssueCustomValue(message.IssueCustomValue))
                .DisposeWith(Subscriptions);
        }

        public override void Prepare(Guid parameter)
        {
            _customFieldId = parameter;
            if (_customFieldId.HasValue)
            {
                SetItems();
            }
        }

        public ObservableList<SelectableIssueListItemViewModel> CustomValues
        {
            get => _customValues;
            set => SetProperty(ref _customValues, value);
        }

        public string SearchQuery
        {
            get => _searchQuery;
            set
            {
                // Filtering reruns only when the text actually changes.
                if (SetProperty(ref _searchQuery, value))
                {
                    RefreshItems();
                }
            }
        }

        /// <summary>
        /// Null when no field matches, and string.Format then fills the title placeholder with an
        /// empty string.
        /// </summary>
        private string CustomFieldName => IssueTrackingService.IssueCustomFields.FirstOrDefault(f => f.Id == _customFieldId)?.Title;
        public string Title => string.Format(Localize("issues_select_custom_value"), CustomFieldName);
        public string CreateTitle => string.Format(Localize("issues_create_custom_value"), CustomFieldName);

        private void RefreshItems()
        {
            var items = _allCustomValues.Safe();
            // Case-insensitive substring match: a query of "hi" keeps "High" and "Whistle" but
            // drops "Low". An empty or null query shows every item.
            var filteredItems = string.IsNullOrEmpty(_searchQuery) ? items
                : items.Where(s =>
                    s.Title.IndexOf(_searchQuery, StringComparison.OrdinalIgnoreCase) >= 0);

            CustomValues.ReplaceAll(filteredItems);
        }

        private void UpdateIssueCustomValue(IssueCustomValue updatedIssueCustomValue)
        {
            var issueCustomValue = CustomValues.FirstOrDefault(x => x.Id == updatedIssueCustomValue.Id);
            if (issueCustomValue != null)
            {
                issueCustomValue.Title = updatedIssueCustomValue.Title;
            }
        }

        private void SelectIssueCustomValue(IssueCustomValue issueCustomValue)
        {
            foreach (var customValue in _allCustomValues.Safe())
            {
                customValue.Selected = customValue.Id == issueCustomValue.Id;
            }
        }

        /// <summary>
        /// In edit mode a tap opens the editor for that value instead of selecting it; FieldId
        /// reads _customFieldId.Value, so Prepare must have run.
        /// </summary>
        public ICommand ItemSelected => _itemSelected ?? (_itemSelected = new MvxCommand<SelectableIssueListItemViewModel>(item =>
        {
            if (IsEditing)
            {
                var value = new IssueCustomValue
                {
                    Id = item.Id,
                    Title = item.Title,
                    ProjectId = item.ProjectId,
                    FieldId = _customFieldId.Value
                };
                ShowViewModel<EditIssueListModalViewModel, EditIssueListModalNavModel>(
                    new EditIssueListModalNavModel
                    {
                        Value = value.Serialize(),
                        Mode = IssueListModalMode.CustomField,
                        IsEditing = true,
                        CustomFieldId = _customFieldId
                    });
                return;
            }

            // Outside edit mode the tap toggles the item and clears every other item, so at most
            // one is selected and tapping the selected one leaves none.
            item.Selected = !item.Selected;
            foreach (var customValue in _allCustomValues.Safe())
            {
                if (customValue == item && item.Selected)
                {
                    continue;
                }

                customValue.Selected = false;
            }
        }));

        private ICommand _itemSelected;

        public override void ViewWillDisappear()
        {
            base.ViewWillDisappear();

            // Leaving the screen while editing switches edit mode off through the same command as
            // the button.
            if (IsEditing)
            {
                ToggleEditingMode.ExecuteIfPossible(null);
            }
        }

        /// <summary>
        /// Checks if actions can be performed for the values in the list.
        /// </summary>
        public bool IsEditing
        {
            get => _isEditing;
            set => SetProperty(ref _isEditing, value);
        }

        private bool _isEditing;

        /// <summary>
        /// Computed from IsEditing, so ToggleEditingMode raises its change by hand.
        /// </summary>
        public string EditingTitle => IsEditing ? Localize("done") : Localize("edit");

        public IMvxCommand CreateCustomFieldCommand => _createCustomFieldCommand ?? (_createCustomFieldCommand = new MvxCommand(() =>
        {
            ShowViewModel<EditIssueListModalViewModel, EditIssueListModalNavModel>(
                new EditIssueListModalNavModel
                {
                    Mode = IssueListModalMode.CustomField,
                    CustomFieldId = _customFieldId
                });
        }));

        private IMvxCommand _createCustomFieldCommand;

        public ICommand DeleteCustomValueCommand => _deleteCustomValueCommand ?? (_deleteCustomValueCommand = new MvxAsyncCommand<SelectableIssueListItemViewModel>(async item =>
        {
            var shouldDelete = await AsyncAlert.ShowSystem(
                string.Format(Localize("issues_custom_value_delete_title"), CustomFieldName),
                string.Format(Localize("issues_custom_value_delete_message"), CustomFieldName),
                Localize("delete"),
                Localize("cancel"));
            // The list is not changed here; it changes only when the service's collection raises
            // CollectionChanged.
            if (shouldDelete)
            {
                // Looks the entity up by id because the list holds item view models, not service
                // entities.
                var issueCustomValueToDelete = IssueTrackingService.IssueCustomValues.FirstOrDefault(icv => icv.Id == item.Id);
                if (issueCustomValueToDelete != null)
                {
                    await IssueTrackingService.DeleteIssueCustomValue(issueCustomValueToDelete);
                }
            }
        }));

        private ICommand _deleteCustomValueCommand;

        public IMvxCommand OkCommand => _okCommand ?? (_okCommand = new MvxAsyncCommand(async () =>
           {
               // A null selected id means nothing is selected. Example: nothing selected and no
               // existing relation gives null == null, so the service is skipped and the modal
               // closes. A selection that differs from the stored value is written under a
               // progress indicator.
               var oldRelation = IssueTrackingService.CurrentIssue.FieldValueRelations.FirstOrDefault(r => r.FieldId == _customFieldId);
               var newValue = _allCustomValues.Safe().FirstOrDefault(u => u.Selected)?.Id;
               var oldValue = oldRelation?.ValueId;
               var success = newValue == oldValue;
               if (!success)
               {
                   using (Progress(true))
                   {
                       var selectedValue = IssueTrackingService.IssueCustomValues.FirstOrDefault(v => v.Id == newValue);
                       success = await CreateOrUpdateIssueCustomRelation(selectedValue);
                   }
               }

               // On success in edit mode it only leaves edit mode and stays open; otherwise it
               // closes. On failure it stays open.
               if (success)
               {
                   if (IsEditing)
                   {
                       ToggleEditingMode.Execute();
                   }
                   else
                   {
                       await NavigationService.Close(this);
                   }
               }
           }));

        /// <summary>
        /// Returns whether the relation ended up as wanted. An existing relation gets the new id,
        /// and null clears it; with no relation and no value nothing is sent; otherwise a new
        /// relation with a fresh id is created.
        /// </summary>
        private async Task<bool> CreateOrUpdateIssueCustomRelation(IssueCustomValue value)
        {
            var issue = IssueTrackingService.CurrentIssue.ToIssue();
            var relation = issue.FieldValueRelations?.FirstOrDefault(r => r?.FieldId == _customFieldId);

            if (relation is object)
            {
                relation.ValueId = value?.Id;
                return await IssueTrackingService.UpdateIssueCustomFieldValueRelation(issue, relation);
            }

            if (value is null)
            {
                return true; // No need to update the relation in this case.
            }

            var newRelation = new IssueCustomFieldValueRelation
            {
                Id = System.Guid.NewGuid(),
                IssueId = issue.Id,
                FieldId = value.FieldId,
                ValueId = value.Id
            };
            return await IssueTrackingService.CreateIssueCustomFieldValueRelation(issue, newRelation);
        }

        public IMvxCommand ToggleEditingMode => _toggleEditingMode ?? (_toggleEditingMode = new MvxCommand<IssueItemViewModel>(_ =>
        {
            // Without permission to manage values the command does nothing, so IsEditing stays
            // false.
            if (IssueTrackingService.CanManageCustomValue)
            {
                IsEditing = !IsEditing;
                RaisePropertyChanged(nameof(EditingTitle));
            }
        }));

        private IMvxCommand _toggleEditingMode;
        private IMvxCommand _okCommand;

        private void SetItems()
        {
            // The item view models are built once here with selection taken from the issue;
            // RefreshItems only filters them, so selection survives search text changes.
            _allCustomValues = IssueTrackingService.IssueCustomValues.Safe()
                .Where(customValue => customValue.FieldId == _customFieldId).Trim()
                .Select(customValue => new SelectableIssueListItemViewModel(customValue,
                    IssueTrackingService.CurrentIssue?.FieldValueRelations.Safe()
                        .Trim().Count(c => c.FieldId == _customFieldId && c.ValueId == customValue.Id) > 0)
                ).ToList();

            RefreshItems();
        }
    }
}
