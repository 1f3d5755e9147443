/*
 * Wraps one close-reason option as a selectable item. Its selection changes can be observed as the
 * item itself.
 */
using System.Reactive.Linq;
using LannoDor.Core.Models;
using LannoDor.Core.ViewModels.Browse;

namespace LannoDor.Core.ViewModels.IssueTracking.Modals
{
    public class SelectableCloseReasonViewModel : SelectableItemViewModel
    {
        public CloseReasonOptions Reason { get; private set; }
        public SelectableCloseReasonViewModel(CloseReasonOptions reason, bool selected = false)
        {
            Reason = reason;
            Selected = selected;
        }

        /// <summary>
        /// Maps each selection-change notification to this instance, so a subscriber merging many
        /// items can tell which one changed.
        /// </summary>
        public IObservable<SelectableCloseReasonViewModel> IsSelected() => SelectedChanged().Select(_ => this);
    }
}
