/*
 * Item view model for one delivery in a daily report. Its title follows the selected From
 * suggestion and falls back to DefaultTitle when nothing is selected.
 */
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Windows.Input;
using LannoDor.Client.Entities.DailyReport;
using LannoDor.Core.Extensions;
using LannoDor.Core.ViewModels.DailyReports.Entities;

namespace LannoDor.Core.ViewModels.DailyReports.Sections;

public class DeliveryItemViewModel : SectionItemViewModel<DeliveryViewModel>
{
	private readonly DateTimeOffset _dailyReportDate;

	public override string Title => GetTitle();

	public SuggestionsViewModel FromDataContext { get; } = new SuggestionsViewModel();

	public SuggestionsViewModel ContentDataContext { get; } = new SuggestionsViewModel();

	public ICommand ClearTimeCommand { get; set; }
	public ICommand ClearTrackingNumberCommand { get; set; }

	public DeliveryItemViewModel(DeliveryViewModel entity, CompositeDisposable subscriptions, DateTimeOffset dailyReportDate)
		: base(DailyReportSection.Deliveries, entity)
	{
		if (entity == null || subscriptions == null)
		{
			throw new ArgumentNullException();
		}

		_dailyReportDate = dailyReportDate;

		// Picking another From suggestion changes Title, so the change is raised again; the
		// subscription lives as long as the shared subscriptions container.
		FromDataContext
			.ObservePropertyChanged(nameof(FromDataContext.SelectedSuggestion))
			.Subscribe(_ => RaisePropertyChanged(nameof(Title)).FireAndForget())
			.DisposeWith(subscriptions);
	}

	public void SetDefaultTime()
	{
		// Combines the report's calendar day with the current local hour and minute and drops the
		// seconds. At 14:37 now, the time becomes the report's day at 14:37.
		var now = DateTime.Now;
		var date = _dailyReportDate.Date;
		Entity.Time = date.AddHours(now.Hour).AddMinutes(now.Minute);
	}

	private string GetTitle()
	{
		return FromDataContext.SelectedSuggestion == null ? DefaultTitle : FromDataContext.SelectedSuggestion.Text;
	}
}
