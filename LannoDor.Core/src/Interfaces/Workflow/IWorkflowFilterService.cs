/*
 * Declares workflow filtering as two lists, filter items and their selectable values. The lists
 * are set up and reset for a project and workflow type, then changed one value at a time.
 */
using LannoDor.Core.Extensions;
using LannoDor.Core.ViewModels.Workflows.Entities;

namespace LannoDor.Core.Interfaces.Workflow;

public interface IWorkflowFilterService
{
	ObservableList<WorkflowFilterItemViewModel> WorkflowFilters { get; }

	ObservableList<WorkflowFilterValuesViewModel> WorkflowFilterValues { get; }

	Task SetupFilters(Guid projectId, Guid workflowTypeId);

	Task ResetFilters(Guid projectId, Guid workflowTypeId);

	/// <summary>
	/// above and below are optional decimal bounds that default to null when only the selection
	/// changes.
	/// </summary>
	Task UpdateFilters(Guid valueId, bool selected, decimal? above = null, decimal? below = null);
}
