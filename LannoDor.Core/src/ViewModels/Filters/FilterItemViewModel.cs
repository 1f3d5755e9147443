/*
 * Shows a named filter's current value as text and exposes its selected state as an observable.
 * SetValue summarizes the chosen values as the all-label, a single entry's detail, or a count.
 */
using LannoDor.Core.ViewModels.Browse;
using System.Collections.Generic;
using System;
using LannoDor.Core.ViewModels.Viewer.Popovers;
using System.Linq;
using MvvmCross.ViewModels;
using System.Reactive.Linq;
using System.Reactive;

namespace LannoDor.Core.ViewModels.Filters;

public class FilterItemViewModel : SelectableItemViewModel
{
    public Guid FilterId { get; set; }

    private string _name;
    public string Name
    {
        get => _name;
        set => SetProperty(ref _name, value);
    }

    private string _value;
    public string Value
    {
        get => _value;
        private set => SetProperty(ref _value, value);
    }

    public string AllFilterLabel { get; set; }
    private string CountLabel => Localize("filter_selected");

    public bool IsSwitch { get; set; }

    public FiltersView FilterView { get; set; }

    /// <summary>
    /// Emits the current Selected value each time the selection changes.
    /// </summary>
    public IObservable<bool> ObserveSelected() => SelectedChanged().Select(_ => Selected);

    public void SetValue<T>(IList<T> filterValues, int entitiesCount, Func<T, string> entityDetailProvider)
    {
        var values = filterValues.ToArray();
        var valuesCount = values.Count();

        // No values, or every entity chosen, both show the all-label; the all-label falls back to
        // empty text when unset.
        if (valuesCount == 0 || valuesCount == entitiesCount)
        {
            Value = AllFilterLabel ?? "";
            return;
        }

        if (valuesCount == 1)
        {
            Value = entityDetailProvider(values[0]) ?? "";
            return;
        }

        // For example, 3 of 10 entities gives "3 " followed by the localized selected label.
        Value = $"{valuesCount} {CountLabel}";
    }
}
