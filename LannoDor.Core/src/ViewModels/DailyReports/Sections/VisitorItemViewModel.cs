/*
 * Item view model for one visitor entry in a daily report. It keeps arrival and departure within
 * the report day, from midnight of the report date up to midnight of the next day, and keeps
 * arrival no later than departure. Two reactive chains watch Arrival and Departure on whichever
 * entity is current, clamp the changed value and then raise change notifications for all four
 * bound properties. The title is built from the tag texts in VisitorsDataContext and refreshed
 * whenever those tags change. Every subscription is added to the caller's CompositeDisposable, so
 * the caller controls when they end.
 */
using System.Collections.Specialized;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows.Input;
using LannoDor.Client.Entities.DailyReport;
using LannoDor.Core.Extensions;
using LannoDor.Core.ViewModels.DailyReports.Entities;

namespace LannoDor.Core.ViewModels.DailyReports.Sections;

public class VisitorItemViewModel : SectionItemViewModel<VisitorViewModel>
{
    private readonly DateTimeOffset _dailyReportDate;
    private bool _isClamping; // guard against recursive OnPropertyChanged from Clamp assignments

    public ICommand ClearArrivalCommand { get; set; }
    public ICommand ClearDepartureCommand { get; set; }

    private DateTime ReportDate => _dailyReportDate.Date;

    public DateTime MinimumArrivalDate => ReportDate;
    /// <summary>
    /// Arrival may not pass a set departure; with no departure the cap is the end of the report
    /// day. For example, a departure at 14:00 caps arrival at 14:00.
    /// </summary>
    public DateTime MaximumArrivalDate => Entity.Departure ?? MaximumDepartureDate;

    /// <summary>
    /// Although nullable, this never yields null because it falls back to the start of the report
    /// day, which is why ClampDeparture can use the null-forgiving operator.
    /// </summary>
    public DateTime? MinimumDepartureDate => Entity.Arrival ?? MinimumArrivalDate;
    public DateTime MaximumDepartureDate => ReportDate.AddDays(1);

    public AutoCompleteViewModel VisitorsDataContext { get; } = new();

    public VisitorItemViewModel(
        VisitorViewModel entity, CompositeDisposable subscriptions, DateTimeOffset dailyReportDate)
        : base(DailyReportSection.Visitors, entity)
    {
        if (entity == null || subscriptions == null)
        {
            throw new ArgumentNullException();
        }

        _dailyReportDate = dailyReportDate;

        // StartWith makes the first entity observed before any Entity change, and Switch drops the
        // Arrival subscription of a replaced entity so only the current one drives clamping.
        this.ObservePropertyChanged(nameof(Entity))
              .Select(_ => Entity)
              .StartWith(entity)
              .Select(e => e.ObservePropertyChanged(nameof(VisitorViewModel.Arrival)))
              .Switch()
              .Subscribe(_ => OnBoundedValueChanged(ClampArrival))
              .DisposeWith(subscriptions);

        this.ObservePropertyChanged(nameof(Entity))
              .Select(_ => Entity)
              .StartWith(entity)
              .Select(e => e.ObservePropertyChanged(nameof(VisitorViewModel.Departure)))
              .Switch()
              .Subscribe(_ => OnBoundedValueChanged(ClampDeparture))
              .DisposeWith(subscriptions);

        Observable.FromEventPattern<NotifyCollectionChangedEventHandler, NotifyCollectionChangedEventArgs>(
            h => VisitorsDataContext.Tags.CollectionChanged += h,
            h => VisitorsDataContext.Tags.CollectionChanged -= h)
            .Subscribe(_ =>
            {
                RaisePropertyChanged(nameof(Title)).FireAndForget();
            })
            .DisposeWith(subscriptions);
    }

    /// <summary>
    /// The clamp runs before the bound notifications so the UI reads bounds that match the
    /// corrected value.
    /// </summary>
    private void OnBoundedValueChanged(Action clamp)
    {
        if (_isClamping) return;
        clamp();
        RaiseBoundsChanged().FireAndForget();
    }

    private async Task RaiseBoundsChanged()
    {
        await RaisePropertyChanged(nameof(MinimumArrivalDate));
        await RaisePropertyChanged(nameof(MaximumArrivalDate));
        await RaisePropertyChanged(nameof(MinimumDepartureDate));
        await RaisePropertyChanged(nameof(MaximumDepartureDate));
    }

    private void ClampArrival()
    {
        if (Entity.Arrival == null) return;

        // Example: with departure at 10:00, an arrival entered as 11:30 is clamped to 10:00.
        var clamped = Clamp(Entity.Arrival.Value, MinimumArrivalDate, MaximumArrivalDate);
        // Writing only when the value actually moved avoids a needless property change.
        if (clamped == Entity.Arrival.Value) return;

        _isClamping = true;
        try { Entity.Arrival = clamped; }
        finally { _isClamping = false; }
    }

    private void ClampDeparture()
    {
        if (Entity.Departure == null) return;

        var clamped = Clamp(Entity.Departure.Value, MinimumDepartureDate!.Value, MaximumDepartureDate);
        if (clamped == Entity.Departure.Value) return;

        _isClamping = true;
        try { Entity.Departure = clamped; }
        finally { _isClamping = false; }
    }

    private static DateTime Clamp(DateTime value, DateTime min, DateTime max)
    {
        if (value < min) return min;
        if (value > max) return max;
        return value;
    }

    public override string Title => GetTitle();

    /// <summary>
    /// Combines the report date with the current clock hour and minute, dropping seconds: at
    /// 14:37:52 it gives the report date at 14:37.
    /// </summary>
    private DateTime GetReportDateNow()
    {
        var now = DateTime.Now;
        return _dailyReportDate.Date
            .AddHours(now.Hour)
            .AddMinutes(now.Minute);
    }

    public void SetDefaultArrivalTime()
    {
        Entity.Arrival = GetReportDateNow();
    }

    /// <summary>
    /// Departure defaults to one hour after arrival, or to the report-date "now" when there is no
    /// arrival. An arrival at 22:30 gives 23:30, while one at 23:15 gives 23:15 because adding an
    /// hour would land on the next day.
    /// </summary>
    public void SetDefaultDepartureTime()
    {
        var arrival = Entity.Arrival;
        var departure = arrival?.AddHours(1) ?? GetReportDateNow();

        // Guard against crossing a day boundary
        if (arrival != null && arrival.Value.TimeOfDay >= TimeSpan.FromHours(23))
        {
            departure = arrival.Value; // fallback: same day, no way to go beyond the boundary
        }

        Entity.Departure = departure;
    }

    /// <summary>
    /// With no tags the localized default title is shown; otherwise the tag texts are joined, e.g.
    /// "Anna, Ben".
    /// </summary>
    private string GetTitle() =>
        VisitorsDataContext.Tags.None()
            ? DefaultTitle
            : string.Join(", ", VisitorsDataContext.Tags.Select(t => t.Text));
}
