/*
 * One selectable value in a workflow filter list, holding ids, display data (title, acronym, icon,
 * colors) and two nullable decimals, with flags derived from FilterType that tell a view which
 * layout to use. FilterValueSelectedChanged returns a stream that emits this item whenever it
 * should be re-evaluated. For currency and schedule filters, changes to TextAbove or TextBelow
 * also trigger it; every other type triggers only on selection changes.
 */
using LannoDor.Client.Entities.Workflow.Filter;
using System.ComponentModel;
using System.Reactive;
using System.Reactive.Linq;
using LannoDor.Core.Extensions;
using LannoDor.Core.ViewModels.Browse;
using LannoDor.Client.Entities.Workflow;

namespace LannoDor.Core.ViewModels.Workflows.Entities;
public class WorkflowFilterValuesViewModel : SelectableItemViewModel
{
    public Guid Id { get; set; }
    public Guid FieldId { get; set; }
    public string Field { get; set; }
    public Guid? ValueId { get; set; }

    private string _title;
    public string Title
    {
        get => _title;
        set => SetProperty(ref _title, value);
    }

    private bool _hasAcronym;
    public bool HasAcronym
    {
        get => _hasAcronym;
        set => SetProperty(ref _hasAcronym, value);
    }

    private string _acronym;
    public string Acronym
    {
        get => _acronym;
        set => SetProperty(ref _acronym, value);
    }

    private string _iconName;
    public string IconName
    {
        get => _iconName;
        set => SetProperty(ref _iconName, value);
    }

    /// <summary>
    /// Unlike Title, Acronym or IconName, these auto-properties raise no change notification, so a
    /// bound view does not see later assignments.
    /// </summary>
    public string Color { get; set; }
    public string BorderColor { get; set; }
    public bool IsCurrentUser { get; set; }

    /// <summary>
    /// Notifying setters matter here: their PropertyChanged events feed FilterValueSelectedChanged
    /// for currency and schedule filters.
    /// </summary>
    private decimal? _textAbove;
    public decimal? TextAbove
    {
        get => _textAbove;
        set => SetProperty(ref _textAbove, value);
    }
    private decimal? _textBelow;
    public decimal? TextBelow
    {
        get => _textBelow;
        set => SetProperty(ref _textBelow, value);
    }
	
    public bool IsSwitch { get; set; }
    public bool IsText { get; set; }

    public WorkflowFilterType FilterType { get; set; }
    public DueDateFilters DueDateFilters { get; set; }
    public DateFilters DateFilters { get; set; }

    /// <summary>
    /// Assignee, Creator and Reviewer filters all list users.
    /// </summary>
    public bool IsUserFilter =>
        FilterType == WorkflowFilterType.Assignee ||
        FilterType == WorkflowFilterType.Creator ||
        FilterType == WorkflowFilterType.Reviewer;
    public ProjectWorkflowStatusType WorkflowStatusType { get; set; }

    public bool IsPillTypeFilter => FilterType == WorkflowFilterType.ContractorPill || FilterType == WorkflowFilterType.ConsultantPill;
    public bool IsStatusTypeFilter => FilterType == WorkflowFilterType.State;
    public bool IsWorkflowTypeFilter => FilterType == WorkflowFilterType.WorkflowType;

    /// <summary>
    /// True for state and workflow type filters, the two kinds shown with an icon.
    /// </summary>
    public bool HasIconFilter => IsStatusTypeFilter || IsWorkflowTypeFilter;

    public bool IsCurrencyFilter => FilterType == WorkflowFilterType.Currency;
    public bool IsScheduleFilter => FilterType == WorkflowFilterType.Schedule;
    
    public IObservable<WorkflowFilterValuesViewModel> FilterValueSelectedChanged()
    {        
        // FilterType is read once, when the stream is requested; changing it afterwards does not
        // switch which events the returned stream follows.
        if (IsCurrencyFilter || IsScheduleFilter)
        {
            // The text changes are mapped to Unit so they can merge with SelectedChanged, and
            // every event is mapped back to this item.
            return SelectedChanged().Merge(TextAboveChanged()).Merge(TextBelowChanged()).Select(_ => this);
        }

        return SelectedChanged().Select(_ => this);
    }

    private IObservable<Unit> TextAboveChanged()
    {
        // Each subscription adds its own PropertyChanged handler and removes it on dispose; only
        // changes named TextAbove pass the filter.
        return Observable.FromEventPattern<PropertyChangedEventHandler, PropertyChangedEventArgs>(
                    h => PropertyChanged += h, h => PropertyChanged -= h)
                .Where(arg => arg.EventArgs.PropertyName == nameof(TextAbove))
                .SelectUnit();
    }

    private IObservable<Unit> TextBelowChanged()
    {
        // Same pattern as TextAboveChanged, filtered to TextBelow changes.
        return Observable.FromEventPattern<PropertyChangedEventHandler, PropertyChangedEventArgs>(
                    h => PropertyChanged += h, h => PropertyChanged -= h)
                .Where(arg => arg.EventArgs.PropertyName == nameof(TextBelow))
                .SelectUnit();
    }
}
