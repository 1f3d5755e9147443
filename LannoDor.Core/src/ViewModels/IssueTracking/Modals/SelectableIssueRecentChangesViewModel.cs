/*
 * Wraps one recent issue change as a selectable item that reports its own selection changes.
 */
using LannoDor.Client.Entities.IssueTracking;
using LannoDor.Core.ViewModels.Browse;
using System;
using System.Reactive;
using System.Reactive.Linq;

namespace LannoDor.Core.ViewModels.IssueTracking.Modals;

public class SelectableIssueRecentChangesViewModel : SelectableItemViewModel
{
    public SelectableIssueRecentChangesViewModel(IssueRecentChange recentChange, bool selected = false)
    {
        RecentChange = recentChange;
        Selected = selected;
    }

    public IssueRecentChange RecentChange { get; private set; }

    /// <summary>
    /// Emits this item on every selection change, so subscribers can tell which change was toggled.
    /// </summary>
    public IObservable<SelectableIssueRecentChangesViewModel> RecentChangesSelectedChanged() =>
        SelectedChanged().Select(_ => this);
}
