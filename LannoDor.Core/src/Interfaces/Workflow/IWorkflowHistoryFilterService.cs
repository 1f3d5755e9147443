/*
 * Declares the same filter contract as the workflow filter service, here for workflow history. It
 * has two observable lists, setup and reset per project and workflow type, and per-value updates.
 */
using LannoDor.Core.Extensions;
using LannoDor.Core.ViewModels.Workflows.Entities;

namespace LannoDor.Core.Interfaces.Workflow;

public interface IWorkflowHistoryFilterService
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
