/*
 * A workflow type of a project, keyed by Id, with three name forms and a Prefix. Type defaults to
 * Undefined. Unlike statuses and priorities, it carries no IsDirty flag.
 */
using LannoDor.Client.Interfaces;
using SQLite;

namespace LannoDor.Client.Entities.Workflow;

public class WorkflowType : IKeyEntity, IProjectRelatedEntity, IDeletableEntity
{
    public DateTimeOffset DateCreated { get; set; }

    [PrimaryKey]
    public Guid Id { get; set; }

    public bool IsDisabled { get; set; }

    public bool IsReadOnly { get; set; }

    public string Name { get; set; }

    public string NamePlural { get; set; }

    public string NameSingular { get; set; }

    public string Prefix { get; set; }

    public Guid ProjectId { get; set; }

    public bool IsDeleted { get; set; }

    public ProjectWorkflowHardType Type { get; set; }
}
