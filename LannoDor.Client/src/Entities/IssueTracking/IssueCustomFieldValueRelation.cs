using LannoDor.Client.Interfaces;

namespace LannoDor.Client.Entities.IssueTracking;

/// <summary>
/// Which value an issue has for a custom field.
/// </summary>
public class IssueCustomFieldValueRelation : IKeyEntity
{
    public Guid Id { get; set; }

    public Guid IssueId { get; set; }

    public Guid FieldId { get; set; }

    public Guid? ValueId { get; set; }
}
