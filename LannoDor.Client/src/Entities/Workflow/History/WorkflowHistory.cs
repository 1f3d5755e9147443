/*
 * A history row stores its user and its status as JSON text in UserString and StatusString. Those
 * two columns are left out of JSON output, and User and Status are left out of the table, so the
 * serialized form carries the objects while the stored form carries the strings.
 */
using LannoDor.Client.Entities.DailyReport;
using LannoDor.Client.Interfaces;
using Newtonsoft.Json;
using SQLite;

namespace LannoDor.Client.Entities.Workflow.History;

/// <summary>
/// One change of a workflow: which field went from what to what, by whom. The embedded user and
/// status are kept as JSON.
/// </summary>
public class WorkflowHistory : IKeyEntity, IProjectRelatedEntity, IWorkflowEntity, IDeletableEntity, ISynchronizableEntity
{
    [PrimaryKey]
    public Guid Id { get; set; }

    public Guid ProjectId { get; set; }

    public Guid WorkflowId { get; set; }

    public Guid LinkedEntityId { get; set; }

    public string EntityType { get; set; }

    public HistoryAction ActionType { get; set; }

    public string Field { get; set; }

    public string From { get; set; }

    public string To { get; set; }

    public DateTimeOffset Date { get; set; }

    public bool IsDeleted { get; set; }

    public bool IsDirty { get; set; }

    [Ignore]
    public DailyReport.User User
    {
        // Each read parses a new copy, so a change made to the returned object is lost unless the
        // object is assigned back. A null or empty string reads as null.
        get => string.IsNullOrEmpty(UserString) ? null : JsonConvert.DeserializeObject<DailyReport.User>(UserString);
        // Assigning null clears the stored string.
        set => UserString = value == null ? null : JsonConvert.SerializeObject(value);
    }

    [JsonIgnore]
    public string UserString { get; set; }

    [Ignore]
    public HistoryStatus Status
    {
        get => string.IsNullOrEmpty(StatusString) ? null : JsonConvert.DeserializeObject<HistoryStatus>(StatusString);
        set => StatusString = value == null ? null : JsonConvert.SerializeObject(value);
    }

    [JsonIgnore]
    public string StatusString { get; set; }
}
