/*
 * Workflow group view model built on the generic base with workflow sections.
 */
using LannoDor.Core.Enums.Workflow;
using LannoDor.Client.Entities.Workflow;

namespace LannoDor.Core.ViewModels.Workflows.Groups;

public class GroupViewModel : BaseGroupViewModel<WorkflowGroup, WorkflowSection>
{
    public GroupViewModel(WorkflowGroup type) : base(type)
    {
    }
}
