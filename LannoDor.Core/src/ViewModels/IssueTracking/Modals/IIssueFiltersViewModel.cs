/*
 * Filter data holder with seven ObservableList collections of selectable items: categories, types,
 * locations, priorities, statuses, assignees and custom values. Each list has a selection
 * ICommand. Categories, types, locations and custom values share SelectableIssueListItemViewModel,
 * while priorities, statuses and assignees each use their own item type.
 */
using System.Windows.Input;
using LannoDor.Core.Extensions;

namespace LannoDor.Core.ViewModels.IssueTracking.Modals
{
    /// <summary>
    /// Data container for the <see cref="IssueFiltersViewModel"/> used in different modals/popovers
    /// </summary>
    public interface IIssueFiltersViewModel
    {
        ObservableList<SelectableIssueListItemViewModel> IssueCategories { get; }
        ObservableList<SelectableIssueListItemViewModel> IssueTypes { get; }
        ObservableList<SelectableIssueListItemViewModel> IssueLocations { get; }
        ObservableList<SelectableIssuePriorityViewModel> IssuePriorities { get; }
        ObservableList<SelectableIssueStatusViewModel> IssueStatuses { get; }
        ObservableList<SelectableIssueUserItemViewModel> IssueAssignees { get; }
        ObservableList<SelectableIssueListItemViewModel> IssueCustomValues { get; }
        /// <summary>
        /// Commands follow the same order as the lists above, one command for each list.
        /// </summary>
        ICommand IssueCategorySelectedCommand { get; }
        ICommand IssueTypeSelectedCommand { get; }
        ICommand IssueLocationSelectedCommand { get; }
        ICommand IssuePrioritySelectedCommand { get; }
        ICommand IssueStatusSelectedCommand { get; }
        ICommand IssueAssigneeSelectedCommand { get; }
        ICommand IssueCustomValueSelectedCommand { get; }
    }
}
