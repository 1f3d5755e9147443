/*
 * Stores a project issue as one SQLite row. Each embedded collection comes as a pair: an [Ignore]
 * array property used in code and JSON, and a [JsonIgnore] string column that holds the same array
 * as JSON. Setting the array serializes it into the string at once, and reading it parses the
 * string again. The table therefore keeps only the strings, and the wire format only the arrays.
 */
using LannoDor.Client.Interfaces;
using Newtonsoft.Json;
using SQLite;

namespace LannoDor.Client.Entities.IssueTracking;

/// <summary>
/// An issue of a project. Its tasks, custom field values, files, history, comments and photos come embedded in the server's issue and are kept as JSON columns.
/// </summary>
public class Issue : IKeyEntity, IProjectRelatedEntity, IActiveEntity
{
    [PrimaryKey]
    public Guid Id { get; set; }

    public Guid ProjectId { get; set; }

    public int Number { get; set; }

    public string Title { get; set; }

    public string Description { get; set; }

    public IssueStatus Status { get; set; }

    public IssueFlag Flag { get; set; }

    public Guid CategoryId { get; set; }

    public Guid? TypeId { get; set; }

    public Guid? LocationId { get; set; }

    public Guid? PriorityId { get; set; }

    public Guid? DocumentId { get; set; }

    public Guid CreatedBy { get; set; }

    public DateTimeOffset? CreatedOn { get; set; }

    public DateTimeOffset? DueDate { get; set; }

    public DateTimeOffset LastModified { get; set; }

    public decimal? CostImpact { get; set; }

    public TimeSpan? ScheduleImpact { get; set; }

    public bool IsActive { get; set; }

    [Ignore]
    public IssueTask[] Tasks
    {
        // Each read parses TasksString anew, so editing an element of the returned array changes
        // nothing stored; assign the whole array back. A null or empty string reads as null, not
        // as an empty array.
        get => string.IsNullOrEmpty(TasksString) ? null : JsonConvert.DeserializeObject<IssueTask[]>(TasksString);
        // Assigning null sets the column to null, while an empty array is stored as "[]" and reads
        // back as an empty array.
        set => TasksString = value == null ? null : JsonConvert.SerializeObject(value);
    }

    /// <summary>
    /// The stored column; it is kept out of JSON so the issue serializes with Tasks only.
    /// </summary>
    [JsonIgnore]
    public string TasksString { get; set; }

    [Ignore]
    public IssueCustomFieldValueRelation[] FieldValueRelations
    {
        get => string.IsNullOrEmpty(FieldValueRelationsString) ? null : JsonConvert.DeserializeObject<IssueCustomFieldValueRelation[]>(FieldValueRelationsString);
        set => FieldValueRelationsString = value == null ? null : JsonConvert.SerializeObject(value);
    }

    [JsonIgnore]
    public string FieldValueRelationsString { get; set; }

    [Ignore]
    public IssueFile[] Files
    {
        get => string.IsNullOrEmpty(FilesString) ? null : JsonConvert.DeserializeObject<IssueFile[]>(FilesString);
        set => FilesString = value == null ? null : JsonConvert.SerializeObject(value);
    }

    [JsonIgnore]
    public string FilesString { get; set; }

    [Ignore]
    public IssueHistory[] History
    {
        get => string.IsNullOrEmpty(HistoryString) ? null : JsonConvert.DeserializeObject<IssueHistory[]>(HistoryString);
        set => HistoryString = value == null ? null : JsonConvert.SerializeObject(value);
    }

    [JsonIgnore]
    public string HistoryString { get; set; }

    [Ignore]
    public IssueComment[] Comments
    {
        get => string.IsNullOrEmpty(CommentsString) ? null : JsonConvert.DeserializeObject<IssueComment[]>(CommentsString);
        set => CommentsString = value == null ? null : JsonConvert.SerializeObject(value);
    }

    [JsonIgnore]
    public string CommentsString { get; set; }

    /// <summary>
    /// Same pairing as Tasks, with PhotoString as its column.
    /// </summary>
    [Ignore]
    public Photo[] Photos
    {
        get => string.IsNullOrEmpty(PhotoString) ? null : JsonConvert.DeserializeObject<Photo[]>(PhotoString);
        set => PhotoString = value == null ? null : JsonConvert.SerializeObject(value);
    }

    [JsonIgnore]
    public string PhotoString { get; set; }

    /// <summary>
    /// The category the issue is filed under, looked up locally; not stored.
    /// </summary>
    [Ignore, JsonIgnore]
    public IssueCategory Category { get; set; }
}
