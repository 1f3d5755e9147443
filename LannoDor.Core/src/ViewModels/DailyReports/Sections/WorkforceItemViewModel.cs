/*
 * Item view model for one workforce entry in a daily report. Its title comes from the resource
 * tags, and when more than one resource is tagged the entity quantity follows the tag count.
 * IsTotalVisible is refreshed whenever TotalHours changes on the current entity, which is
 * re-tracked when the entity is replaced.
 */
using System.Collections.Specialized;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using LannoDor.Client.Entities.DailyReport;
using LannoDor.Core.Extensions;
using LannoDor.Core.ViewModels.DailyReports.Entities;

namespace LannoDor.Core.ViewModels.DailyReports.Sections;

public class WorkforceItemViewModel : SectionItemViewModel<WorkforceViewModel>
{
    public override string Title => GetTitle();

    /// <summary>
    /// The quantity field shows only for zero or one tag, because with more tags the quantity is
    /// set from the tags.
    /// </summary>
    public bool IsQuantityVisible => ResourcesDataContext.Tags.Count <= 1;
    public bool IsTotalVisible => Entity.Quantity > 1
                               && Entity.Duration > 0;

    public AutoCompleteViewModel ResourcesDataContext { get; } = new();

    public SuggestionsViewModel ActivityDataContext { get; } = new();

    public WorkforceItemViewModel(WorkforceViewModel entity, CompositeDisposable subscriptions)
        : base(DailyReportSection.Workforce, entity)
    {
        if (entity == null || subscriptions == null)
        {
            throw new ArgumentNullException();
        }

        // IsTotalVisible reads Quantity and Duration but is re-raised on TotalHours changes,
        // tracking the current entity through Switch.
        this.ObservePropertyChanged(nameof(Entity))
              .Select(_ => Entity)
              .StartWith(entity)
              .Select(e => e.ObservePropertyChanged(nameof(WorkforceViewModel.TotalHours)))
              .Switch()
              .Subscribe(_ => RaisePropertyChanged(nameof(IsTotalVisible)).FireAndForget())
              .DisposeWith(subscriptions);

        Observable.FromEventPattern<NotifyCollectionChangedEventHandler, NotifyCollectionChangedEventArgs>(
            h => ResourcesDataContext.Tags.CollectionChanged += h,
            h => ResourcesDataContext.Tags.CollectionChanged -= h)
            .Subscribe(ev => UpdateResourceQuantity(ev.EventArgs))
            .DisposeWith(subscriptions);
    }

    private void UpdateResourceQuantity(NotifyCollectionChangedEventArgs args)
    {
        // Example: three tags set Quantity to 3, and removing down to one sets it to 1. Adding a
        // first tag, or removing the last, leaves Quantity as it was.
        if (ResourcesDataContext.Tags.Count > 1 ||
            ResourcesDataContext.Tags.Count == 1 && args.Action == NotifyCollectionChangedAction.Remove)
        {
            Entity.Quantity = ResourcesDataContext.Tags.Count;
        }

        RaisePropertyChanged(nameof(Title)).FireAndForget();
        RaisePropertyChanged(nameof(IsQuantityVisible)).FireAndForget();
    }

    private string GetTitle() =>
        ResourcesDataContext.Tags.None()
            ? DefaultTitle
            : string.Join(", ", ResourcesDataContext.Tags.Select(t => t.Text));
}
