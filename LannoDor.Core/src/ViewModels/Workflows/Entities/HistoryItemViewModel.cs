/*
 * Wraps one workflow history record for display. The constructor copies the record's fields and
 * replaces its status with the matching entry from the supplied workflow statuses, when there is
 * one. For status or priority fields it also turns the From and To strings into status objects.
 * From and To turn the three date fields into local abbreviated dates, and FormatValue renders
 * cost and schedule numbers. The Shows* flags choose between pills, plain values and an arrow, and
 * SearchableText feeds the history search.
 */
using LannoDor.Core.Combiner;
using LannoDor.Client;
using LannoDor.Client.Entities.DailyReport;
using LannoDor.Client.Entities.Workflow;
using LannoDor.Client.Entities.Workflow.History;
using LannoDor.Client.Helpers;
using LannoDor.Client.Interfaces;
using LannoDor.Core.Converters;
using LannoDor.Core.Enums.Documents;
using LannoDor.Core.ViewModels.Browse;
using LannoDor.Core.Extensions;
using LannoDor.Core.Helpers;
using System.Linq;

namespace LannoDor.Core.ViewModels.Workflows.Entities;

public class HistoryItemViewModel : ItemViewModel, ISearchableItem
{
    private readonly WorkflowHistory _source;
    private readonly DateConverter _dateConverter;

    public HistoryItemViewModel(WorkflowHistory source, bool isReadOnlyWorkflowType, WorkflowStatus[] sourceStatuses = null)
    {
        _source = source;
        _dateConverter = new DateConverter();

        // Finds the workflow's own status definition with the same id, so its current name and
        // colours are shown instead of those stored in the history entry; when none matches,
        // source.Status is kept as it is.
        var wfStatus = sourceStatuses.Safe().FirstOrDefault(wfStatus => wfStatus.Id == source.Status.Id);
        var status = wfStatus == null ? source.Status : new HistoryStatus()
        {
            Id = wfStatus.Id,
            BorderColor = wfStatus.BorderColor,
            Color = wfStatus.Color,
            Name = wfStatus.Name
        };
        
        Id = source.Id;
        WorkflowId = source.WorkflowId;
        ActionType = source.ActionType;
        Status = status;
        EntityType = source.EntityType;
        Field = source.Field;
        Date = source.Date;
        User = source.User;
        // This must run after Field is assigned, because IsComplexTypeChange reads Field; for
        // status and priority fields From and To return the raw JSON, since IsDate is false.
        ComplexTypeFrom = IsComplexTypeChange ? LannoDorMvxJsonConverter.Deserialize<HistoryStatus>(From) : null;
        ComplexTypeTo = IsComplexTypeChange ? LannoDorMvxJsonConverter.Deserialize<HistoryStatus>(To) : null;

        // Localization renames the objects deserialized just above, so it has to come after them.
        if (isReadOnlyWorkflowType && IsComplexTypeChange)
        {
            LocalizeReadOnlyComplexTypes();
        }
    }

    public Guid Id { get; set; }
    public Guid WorkflowId { get; set; }
    public HistoryAction ActionType { get; set; }
    public HistoryStatus Status { get; set; }
    public string EntityType { get; set; }
    public string Field { get; set; }
    public DateTimeOffset Date { get; set; }
    public User User { get; set; }
    public DateTimeOffset LocalDate => Date.ToLocalTime();

    /// <summary>
    /// Recomputed on every read, and only for date fields: the raw value must match the exact
    /// invariant pattern (six fractional digits plus an offset) or ParseExact throws; it is shifted
    /// to local time and formatted with the converter's "abbreviatedDateFormat".
    /// </summary>
    public string From => IsDate && !string.IsNullOrEmpty(_source.From)
        ? _dateConverter.Convert(DateTimeOffset.ParseExact(_source.From, "yyyy-MM-dd'T'HH:mm:ss.ffffffzzz",
                System.Globalization.CultureInfo.InvariantCulture)
            .ToLocalTime(), typeof(string), "abbreviatedDateFormat", System.Globalization.CultureInfo.CurrentCulture) as string
        : _source.From;

    public string To => IsDate && !string.IsNullOrEmpty(_source.To)
        ? _dateConverter.Convert(DateTimeOffset.ParseExact(_source.To, "yyyy-MM-dd'T'HH:mm:ss.ffffffzzz",
                    System.Globalization.CultureInfo.InvariantCulture)
                .ToLocalTime(), typeof(string), "abbreviatedDateFormat", System.Globalization.CultureInfo.CurrentCulture) as string
        : _source.To;

    /// <summary>
    /// Both the id form and the ".Name" form of the field count, compared without regard to case.
    /// </summary>
    public bool IsComplexTypeChange => IsStatusComplexType || IsPriorityComplexType;
    public bool IsStatusComplexType => string.Compare(Field, "ProjectWorkflowStatusId", System.StringComparison.OrdinalIgnoreCase) == 0
           || string.Compare(Field, "ProjectWorkflowStatus.Name", System.StringComparison.OrdinalIgnoreCase) == 0;
    public bool IsPriorityComplexType => string.Compare(Field, "ProjectWorkflowPriorityId", System.StringComparison.OrdinalIgnoreCase) == 0
            || string.Compare(Field, "ProjectWorkflowPriority.Name", System.StringComparison.OrdinalIgnoreCase) == 0;
    public HistoryStatus ComplexTypeFrom { get; set; }
    public HistoryStatus ComplexTypeTo { get; set; }
    /// <summary>
    /// True only when both raw values are present and no From status object was built, which rules
    /// out status and priority changes with a From value.
    /// </summary>
    public bool IsTextValueChange => !string.IsNullOrEmpty(_source.From) && !string.IsNullOrEmpty(_source.To) && ComplexTypeFrom == null;
    public bool IsCostValueChange => string.Compare(Field, "CostImpact", System.StringComparison.OrdinalIgnoreCase) == 0;
    public bool IsScheduleValueChange => string.Compare(Field, "ScheduleImpact", System.StringComparison.OrdinalIgnoreCase) == 0;
    public bool IsNumberCreated => ActionType == HistoryAction.Created && string.Compare(Field, "Number", System.StringComparison.OrdinalIgnoreCase) == 0;	

    private bool IsDate => string.Compare(Field, "DateClosed", System.StringComparison.OrdinalIgnoreCase) == 0
                           || string.Compare(Field, "DateOpened", System.StringComparison.OrdinalIgnoreCase) == 0
                           || string.Compare(Field, "DateRequired", System.StringComparison.OrdinalIgnoreCase) == 0;

    public string FieldName => string.IsNullOrEmpty(Field) ? string.Empty : new HistoryFieldToNameConverter().Convert(Field, typeof(string), null, System.Globalization.CultureInfo.InvariantCulture) as string;
    public HistoryFieldAction FieldAction => new() { ActionType = ActionType, Field = Field };
    /// <summary>
    /// The resource key is the enum name with a prefix, so Updated looks up
    /// "HistoryAction_Updated".
    /// </summary>
    public string ActionName => IsNumberCreated ? Localize("HistoryAction_Created") : Localize($"{nameof(HistoryAction)}_{ActionType}");
    public string FormattedFrom => FormatValue(From);
    public string FormattedTo => FormatValue(To);
    /// <summary> What the history search matches: the user, field, action and the values. </summary>
    public string[] SearchableText => new[] { User?.FullName, FieldName, ActionName, FormattedFrom, FormattedTo, ComplexTypeFrom?.Name, ComplexTypeTo?.Name };

    /// <summary>
    /// Created entries never show a from side, and Removed entries never show a to side.
    /// </summary>
    public bool ShowsFromPill => IsComplexTypeChange && ActionType != HistoryAction.Created && ComplexTypeFrom != null;
    public bool ShowsToPill => IsComplexTypeChange && ActionType != HistoryAction.Removed && ComplexTypeTo != null;
    public bool ShowsFromValue => !IsComplexTypeChange && ActionType != HistoryAction.Created && !string.IsNullOrEmpty(From);
    public bool ShowsToValue => !IsComplexTypeChange && ActionType != HistoryAction.Removed && !string.IsNullOrEmpty(To);
    /// <summary>
    /// The arrow appears only for updates, and for status or priority changes only when a from pill
    /// is drawn next to it.
    /// </summary>
    public bool ShowsArrow => ActionType == HistoryAction.Updated && (!IsComplexTypeChange || ShowsFromPill);
    
    /// <summary>
    /// Reads User.FullName with no null check, so this needs User to be set.
    /// </summary>
    public string CreatedDateAndBy => string.Format(Localize("workflow_history_created_date_and_by"),
        _dateConverter.Convert(LocalDate, typeof(string), "docRevisionFormat", System.Globalization.CultureInfo.CurrentCulture), User.FullName);

    /// <summary>
    /// Leaves the text unchanged unless this is a cost or schedule field and the text parses as a
    /// number.
    /// </summary>
    private string FormatValue(string text)
    {
        if (string.IsNullOrEmpty(text) || (!IsCostValueChange && !IsScheduleValueChange))
        {
            return text;
        }

        // Commas become dots before an invariant parse, so "1,5" reads as 1.5, while "1,234.5"
        // becomes "1.234.5", fails, and the original text is returned.
        if (!decimal.TryParse(text.Replace(",", "."), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var decimalValue))
        {
            return text;
        }

        // Schedule values drop trailing zeros: 2.50 becomes "2.5" inside the localized days
        // pattern.
        return IsCostValueChange
            ? WorkflowImpactFormatter.FormatCost(decimalValue, Localize)
            : string.Format(Localize("workflow_history_days"), decimalValue.ToString("0.####"));
    }

    private  void LocalizeReadOnlyComplexTypes()
    {
        // Builds a resource key from the English name: "In Progress" becomes
        // "workflow_status_in_progress", or the priority prefix for priority fields; the name must
        // not be null, or ToLower throws.
        var prefixKey = IsStatusComplexType? "workflow_status_" : "workflow_priority_";
        if (ComplexTypeFrom != null)
        {
            ComplexTypeFrom.Name = Localize(prefixKey + ComplexTypeFrom.Name.ToLower().Replace(" ", "_"));        
        }

        if (ComplexTypeTo != null)
        {
            ComplexTypeTo.Name = Localize(prefixKey  + ComplexTypeTo.Name.ToLower().Replace(" ", "_"));        
        }
    }  
}
