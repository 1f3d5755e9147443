/*
 * A selectable filter row whose Value is a one-line summary built by SetValue from the chosen
 * values, using an "all" label, one entity's text or a count.
 */
using LannoDor.Client.Entities.Workflow.Filter;
using LannoDor.Core.ViewModels.Browse;
using LannoDor.Client;
using System.Reactive.Linq;

namespace LannoDor.Core.ViewModels.Workflows.Entities;
public class WorkflowFilterItemViewModel : SelectableItemViewModel
{
    public Guid FilterId { get; set; }

    public WorkflowFilterType FilterType { get; set; }

    private bool _isSwitch;
    public bool IsSwitch
    {
        get => _isSwitch;
        set => SetProperty(ref _isSwitch, value);
    }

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
        set => SetProperty(ref _value, value);
    }

    public string AllFilterLabel { get; set; }

    private string CountLabel => Localize("filter_selected");

    /// <summary>
    /// Emits the current Selected value after every selection change notification.
    /// </summary>
    public IObservable<bool> ObserveSelected() => SelectedChanged().Select(_ => Selected);

    public void SetValue<T>(IList<T> filterValues, int entitiesCount, Func<T, string> entityDetailProvider, string customText = default)
    {
        var values = filterValues.ToArray();
        var count = values.Count();
        // With entitiesCount 5, choosing 0 or all 5 values shows customText, else AllFilterLabel,
        // else empty text; this branch also wins when one of one value is chosen.
        if (count == 0 || count == entitiesCount)
        {
            Value = customText ?? AllFilterLabel ?? "";
        }
        else if (count == 1 && entityDetailProvider != default)
        {
            // One of several values chosen: the provider's text for it, or empty text if it
            // returns null.
            Value = entityDetailProvider(values[0]) ?? "";
        }
        else
        {
            // For example, 3 of 5 chosen gives "3 " followed by the localized "filter_selected"
            // text.
            Value = $"{count} {CountLabel}";
        }
    }
}
