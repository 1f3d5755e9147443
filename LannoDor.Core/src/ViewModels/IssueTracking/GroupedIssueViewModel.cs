/*
 * Holds a titled group of issue view models in an observable list for grouped issue lists.
 */
using LannoDor.Core.Extensions;

namespace LannoDor.Core.ViewModels.IssueTracking
{
    public class GroupedIssueViewModel
    {
        public GroupedIssueViewModel(string title, List<IssueItemViewModel> issues)
        {
            Title = title;
            Issues = new ObservableList<IssueItemViewModel>(issues);
        }

        public string Title { get;  set; }

        public ObservableList<IssueItemViewModel> Issues { get; set; } 
    }
}
