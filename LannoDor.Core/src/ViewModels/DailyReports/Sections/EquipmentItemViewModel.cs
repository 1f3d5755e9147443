/*
 * Item view model for one equipment entry. Its title joins the texts of the chosen resource tags
 * and falls back to DefaultTitle when there are no tags. The tag count drives the entity's
 * Quantity, and the visibility flags for quantity and total are raised again when the tags or the
 * entity's total hours change.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using LannoDor.Client.Entities.DailyReport;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.ViewModels.DailyReports.Entities;

namespace LannoDor.Core.ViewModels.DailyReports.Sections;

public class EquipmentItemViewModel : SectionItemViewModel<EquipmentViewModel>
{
	public override string Title => GetTitle();

	public AutoCompleteViewModel ResourcesDataContext { get; } = new AutoCompleteViewModel();
	public SuggestionsViewModel ActivityDataContext { get; } = new SuggestionsViewModel();

	/// <summary>
	/// Quantity is shown only with zero or one tag; with more tags, the tag count sets it.
	/// </summary>
	public bool IsQuantityVisible => ResourcesDataContext.Tags.Count <= 1;
	public bool IsTotalVisible => Entity.Quantity > 1 && Entity.Duration > 0;

	public EquipmentItemViewModel(EquipmentViewModel entity, CompositeDisposable subscriptions) : base(DailyReportSection.Equipment, entity)
	{
		if (entity == null || subscriptions == null)
		{
			throw new ArgumentNullException();
		}

		// StartWith covers the first entity, and Switch drops the TotalHours subscription of an
		// entity that has been replaced, so IsTotalVisible follows whichever entity is current.
		this.ObservePropertyChanged(nameof(Entity))
			.Select(_ => Entity)
			.StartWith(entity)
			.Select(e => e.ObservePropertyChanged(nameof(EquipmentViewModel.TotalHours)))
			.Switch()
			.Subscribe(_ => RaisePropertyChanged(nameof(IsTotalVisible)).FireAndForget())
			.DisposeWith(subscriptions);

		Observable.FromEventPattern<NotifyCollectionChangedEventHandler, NotifyCollectionChangedEventArgs>(
				h => ResourcesDataContext.Tags.CollectionChanged += h,
				h => ResourcesDataContext.Tags.CollectionChanged -= h
			)
			.Subscribe(ev => UpdateResourceQuantity(ev.EventArgs))
			.DisposeWith(subscriptions);
	}

	private void UpdateResourceQuantity(NotifyCollectionChangedEventArgs args)
	{
		var entries = ResourcesDataContext.Tags.Count;
		// Quantity follows the tag count when there are more than one tag, and drops to 1 when a
		// removal leaves one tag. Adding the first tag or removing the last leaves Quantity
		// unchanged. For example, removing tags from 3 gives 2, then 1.
		if (entries > 1 || (entries == 1 && args.Action == NotifyCollectionChangedAction.Remove))
		{
			Entity.Quantity = entries;
		}

		RaisePropertyChanged(nameof(Title)).FireAndForget();
		RaisePropertyChanged(nameof(IsQuantityVisible)).FireAndForget();
	}

	private string GetTitle()
	{
		if (ResourcesDataContext.Tags.None())
		{
			return DefaultTitle;
		}

		return string.Join(", ", ResourcesDataContext.Tags.Select(t => t.Text));
	}
}
