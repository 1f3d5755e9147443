/*
 * Copies an IssuePriority's id, display name and default flag into a selectable item. Its
 * selection changes can be observed as the item itself.
 */
using System.Reactive.Linq;
using LannoDor.Client.Entities.IssueTracking;
using LannoDor.Core.ViewModels.Browse;

namespace LannoDor.Core.ViewModels.IssueTracking.Modals
{
    public class SelectableIssuePriorityViewModel : SelectableItemViewModel
    {
        public Guid Id { get; set; }
        public string DisplayName { get; set; }
        public bool IsDefault { get; set; }

        public SelectableIssuePriorityViewModel(IssuePriority issuePriority, bool selected = false)
        {
            DisplayName = issuePriority.DisplayName;
            Id = issuePriority.Id;
            IsDefault = issuePriority.IsDefault;
            Selected = selected;
        }

        /// <summary>
        /// Each selection change is reported as this instance, so a subscriber can see which
        /// priority changed.
        /// </summary>
        public IObservable<SelectableIssuePriorityViewModel> PrioritySelectedChanged() => SelectedChanged().Select(_ => this);
    }
}
