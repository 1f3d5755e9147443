/*
 * Wraps one issue status as a selectable item and emits itself whenever its selection changes.
 */
using LannoDor.Client.Entities.IssueTracking;
using LannoDor.Core.ViewModels.Browse;
using System;
using System.Reactive;
using System.Reactive.Linq;

namespace LannoDor.Core.ViewModels.IssueTracking.Modals;

public class SelectableIssueStatusViewModel : SelectableItemViewModel
{
    public SelectableIssueStatusViewModel(IssueStatus status, bool selected = false)
    {
        Status = status;
        Selected = selected;
    }

    public IssueStatus Status { get; private set; }

    public IObservable<SelectableIssueStatusViewModel> StatusSelectedChanged() =>
        SelectedChanged().Select(_ => this);
}
