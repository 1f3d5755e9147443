/*
 * Declares the filters that decide which workflow pins are visible. They cover workflow type,
 * status type, assignee, discipline, raised-by, due, opened and closed dates, and cost and
 * schedule impact ranges. A flag can hide all pins. An active flag is exposed both as a property
 * and as a settable subject, and the filter count can be observed. Filters are set up per project,
 * persisted per project and reset.
 */
using System.Reactive.Subjects;
using LannoDor.Client.Entities.Workflow;
using LannoDor.Client.Entities.Workflow.Filter;
using LannoDor.Core.Extensions;
using LannoDor.Core.ViewModels.Annotations;
using LannoDor.Core.ViewModels.Workflows.Entities;

namespace LannoDor.Core.Interfaces.Workflow;

public interface IWorkflowPinFilterService
{
	List<WorkflowFilterItemViewModel> WorkflowPinFilters { get; }

	ObservableList<Guid> WorkflowTypeFilters { get; }

	ObservableList<ProjectWorkflowStatusType> StatusTypeFilters { get; }

	ObservableList<Guid> AssigneeFilters { get; }

	ObservableList<Guid> DisciplineFilters { get; }

	ObservableList<Guid> RaisedByFilters { get; }

	DueDateFilters? DueDateFilter { get; set; }

	DateFilters? OpenedDateFilter { get; set; }

	DateFilters? ClosedDateFilter { get; set; }

	/// <summary>
	/// The cost and schedule impact bounds are nullable, so either end of each range can be left
	/// open.
	/// </summary>
	decimal? CostImpactAbove { get; set; }

	decimal? CostImpactBelow { get; set; }

	decimal? ScheduleImpactAbove { get; set; }

	decimal? ScheduleImpactBelow { get; set; }
	
	bool HideAllWorkflowPins { get; set; }
	
	bool WorkflowPinFiltersActive { get; set; }
	
	ISubject<bool> WorkflowPinFilterIsActive { get; set; }

	Task SetupFiltersIfNeeded(Guid projectId);
	
	void ResetFilters();
	
	void ResetFiltersContext();

	/// <summary>
	/// Unlike the takeoff filter service, persisting here takes the project id explicitly.
	/// </summary>
	Task PersistFilters(Guid projectId);

	void UpdateNbFilters();

	/// <returns>True if the annotation should be visible</returns>
	bool FilterAnnotationForVisibility(AnnotationViewModel annotation);

	IObservable<bool> GetAndObserveWorkflowPinFiltersIsActive();

	IObservable<int> GetAndObserveNbWorkflowPinFilters();

	ObservableList<WorkflowFilterItemViewModel> GetWorkflowPinFilters();
}
