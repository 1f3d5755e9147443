/*
 * The two tabs of a workflow item view: details and history.
 */
namespace LannoDor.Core.Enums.Workflow
{
	public enum WorkflowTabs
	{
		Details,
		History
	}
}
