/*
 * Kinds of workflow type. Undefined is the zero default.
 */
namespace LannoDor.Client.Entities.Workflow;

public enum ProjectWorkflowHardType
{
    Undefined,
    Standard,
    Rfi,
    Reviewers,
}
