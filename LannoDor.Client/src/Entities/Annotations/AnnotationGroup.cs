using LannoDor.Client.Interfaces;
using Newtonsoft.Json;
using SQLite;

namespace LannoDor.Client.Entities.Annotations;

/// <summary>
/// Groups annotations (a measure group, a count, the default group of a document). Data holds the
/// group's own info as JSON; Content lists the ids of its members in display order.
/// </summary>
public class AnnotationGroup : IKeyEntity, IProjectRelatedEntity, ISynchronizableEntity, IActiveEntity
{
    [PrimaryKey]
    public Guid Id { get; set; }

    public Guid ProjectId { get; set; }

    public Guid? DocumentId { get; set; }

    public Guid LayerId { get; set; }

    public Guid OwnerId { get; set; }

    public AnnotationGroupType GroupType { get; set; }

    public string GroupName { get; set; }

    public int GroupColor { get; set; }

    public string Data { get; set; }

    /// <summary>
    /// A count group's info, read from Data; an empty Count when Data holds none.
    /// </summary>
    [Ignore, JsonIgnore]
    public Count CountInfo => (string.IsNullOrEmpty(Data) ? null : JsonConvert.DeserializeObject<Count>(Data)) ?? new Count();

    public bool IsDefault { get; set; }

    public bool IsActive { get; set; }

    public bool IsDirty { get; set; }

    /// <summary>
    /// Stored as JSON in ContentString.
    /// </summary>
    [Ignore]
    public List<string> Content
    {
        get => string.IsNullOrEmpty(ContentString) ? null : JsonConvert.DeserializeObject<List<string>>(ContentString);
        set => ContentString = value == null ? null : JsonConvert.SerializeObject(value);
    }

    [JsonIgnore]
    public string ContentString { get; set; }
}

public enum AnnotationGroupType
{
    None,
    Measure,
    Count,
    Measurement = Measure,
}
