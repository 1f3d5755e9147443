/*
 * Pairs one workflow id with the ids of its disciplines.
 */
namespace LannoDor.Client.Entities.Workflow;

public class WorkflowDisciplines
{
    public Guid[] DisciplineIds { get; set; }

    public Guid ProjectWorkflowId { get; set; }
}
