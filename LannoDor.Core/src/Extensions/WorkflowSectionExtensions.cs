/*
 * Maps a workflow section to its group. Description, comments and additional information map one
 * to one, document and related sections share RelatedItems, and any other section falls into
 * General.
 */
using LannoDor.Client.Entities.Workflow;
using LannoDor.Core.Enums.Workflow;

namespace LannoDor.Core.Extensions;

public static class WorkflowSectionExtensions
{
    public static WorkflowGroup ToWorkflowGroup(this WorkflowSection section) => section switch
    {
        WorkflowSection.Description => WorkflowGroup.Description,
        WorkflowSection.Comments => WorkflowGroup.Comments,
        WorkflowSection.AdditionalInformation => WorkflowGroup.AdditionalInformation,
        WorkflowSection.Document or WorkflowSection.RelatedDocuments or WorkflowSection.RelatedIssue => WorkflowGroup.RelatedItems,
        _ => WorkflowGroup.General
    };
}
