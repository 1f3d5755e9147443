/*
 * A priority option of one workflow type in a project, keyed by Id. Order gives its position and
 * IsDefault marks the default, and it carries IsDeleted and IsDirty for the deletable and
 * synchronizable interfaces.
 */
using LannoDor.Client.Interfaces;
using SQLite;

namespace LannoDor.Client.Entities.Workflow;

public class WorkflowPriority : IKeyEntity, IProjectRelatedEntity, IDeletableEntity, ISynchronizableEntity, IWorkflowEntity
{
    public string BorderColor { get; set; }

    public string Color { get; set; }

    [PrimaryKey]
    public Guid Id { get; set; }

    public bool IsDefault { get; set; }

    public string Name { get; set; }

    public int Order { get; set; }

    public Guid ProjectId { get; set; }

    public bool IsDeleted { get; set; }

    public bool IsDirty { get; set; }

    public Guid WorkflowId { get; set; }

    public Guid ProjectWorkflowTypeId { get; set; }
}
