using LannoDor.Client.Entities.DailyReport;
using LannoDor.Client.Entities.Workflow.History;
using Newtonsoft.Json;
using SQLite;

namespace LannoDor.Client.Entities.Workflow;

/// <summary>
/// One workflow item of a project (an RFI, a submittal...). The id lists are kept in the table as
/// JSON strings; the related rows (comments, photos, documents, files, history) and the looked-up
/// type, statuses and priorities are filled locally and not stored in this row.
/// </summary>
public class Workflow : Shared.Entity
{
    public Guid? ProjectWorkflowTypeId { get; set; }

    public Guid? ProjectWorkflowStatusId { get; set; }

    public Guid? ProjectWorkflowPriorityId { get; set; }

    public Guid? ProjectUserRaisedById { get; set; }

    public int Number { get; set; }

    public string Reference { get; set; }

    public string Name { get; set; }

    public string Description { get; set; }

    public string MoreInformation { get; set; }

    public string Resolution { get; set; }

    public decimal? CostImpact { get; set; }

    public decimal? ScheduleImpact { get; set; }

    public DateTimeOffset? DateOpened { get; set; }

    public DateTimeOffset? DateRequired { get; set; }

    public DateTimeOffset? DateClosed { get; set; }

    public bool IsAssigneesDirty { get; set; }

    public bool IsDisciplineDirty { get; set; }

    [Ignore]
    public Guid[] ProjectUserAssigneeIds
    {
        get => string.IsNullOrEmpty(ProjectUserAssigneeIdsString) ? [] : JsonConvert.DeserializeObject<Guid[]>(ProjectUserAssigneeIdsString);
        set => ProjectUserAssigneeIdsString = value == null ? null : JsonConvert.SerializeObject(value);
    }

    [JsonIgnore]
    public string ProjectUserAssigneeIdsString { get; set; }

    [Ignore]
    public Guid[] DisciplineIds
    {
        get => string.IsNullOrEmpty(DiciplineIdsString) ? [] : JsonConvert.DeserializeObject<Guid[]>(DiciplineIdsString);
        set => DiciplineIdsString = value == null ? null : JsonConvert.SerializeObject(value);
    }

    [JsonIgnore]
    public string DiciplineIdsString { get; set; }

    /// <summary>
    /// The status and type ids under their short names.
    /// </summary>
    [Ignore, JsonIgnore]
    public Guid StatusId => ProjectWorkflowStatusId ?? Guid.Empty;

    [Ignore, JsonIgnore]
    public Guid TypeId => ProjectWorkflowTypeId ?? Guid.Empty;

    [Ignore]
    public DailyReport.User UserCreated { get; set; }

    [Ignore]
    public DailyReport.User UserModified { get; set; }

    [Ignore]
    public WorkflowComment[] Comments { get; set; }

    [Ignore]
    public WorkflowPhoto[] Photos { get; set; }

    [Ignore]
    public WorkflowDocument[] Documents { get; set; }

    [Ignore]
    public WorkflowFile[] Files { get; set; }

    [Ignore]
    public WorkflowHistory[] History { get; set; }

    [Ignore, JsonIgnore]
    public WorkflowType WorkflowType { get; set; }

    [Ignore, JsonIgnore]
    public WorkflowStatus[] Statuses { get; set; }

    [Ignore, JsonIgnore]
    public WorkflowPriority[] Priorities { get; set; }
}
