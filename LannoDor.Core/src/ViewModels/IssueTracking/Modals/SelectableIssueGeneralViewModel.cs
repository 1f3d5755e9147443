/*
 * Wraps an IssueGeneral as a selectable item. Its selection changes can be observed as the item
 * itself.
 */
using System.Reactive.Linq;
using LannoDor.Client.Entities.IssueTracking;
using LannoDor.Core.ViewModels.Browse;

namespace LannoDor.Core.ViewModels.IssueTracking.Modals
{
    public class SelectableIssueGeneralViewModel : SelectableItemViewModel
    {
        public IssueGeneral General { get; private set; }

        public SelectableIssueGeneralViewModel(IssueGeneral general, bool selected = false)
        {
            General = general;
            Selected = selected;
        }

        /// <summary>
        /// Each selection change is reported as this instance, so a subscriber can see which item
        /// changed.
        /// </summary>
        public IObservable<SelectableIssueGeneralViewModel> GeneralSelectedChanged() => SelectedChanged().Select(_ => this);
    }
}
