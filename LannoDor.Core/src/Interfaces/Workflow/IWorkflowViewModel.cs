/*
 * Describes the editable state of a workflow item as bound by the UI. It holds name, reference and
 * number fields, status and priority dropdowns with their selected items, raised-by, assignee and
 * discipline selections, and required, created, opened and closed dates. It also carries cost and
 * schedule impact and the commands fired when a date is picked or the status or priority changes.
 * Display labels and placeholders are read-only strings.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using LannoDor.Client.Entities.DailyReport;
using LannoDor.Core.Extensions;
using LannoDor.Core.Models;

namespace LannoDor.Core.Interfaces.Workflow;

public interface IWorkflowViewModel
{
	string? Name { get; set; }

	string? Reference { get; set; }

	string? WorkflowNumber { get; set; }

	ObservableList<IStatusDropdownItem> Statuses { get; }

	IStatusDropdownItem? SelectedStatus { get; set; }

	IDropdownItem? SelectedRaisedBy { get; set; }

	/// <summary>
	/// Assignees and RaisedBys hold UserDropdownItem entries, while the selected assignees are
	/// typed as the more general IDropdownItem.
	/// </summary>
	ObservableCollection<UserDropdownItem> Assignees { get; }
	
	ObservableCollection<UserDropdownItem> RaisedBys { get; }

	/// <summary>
	/// The selection collections have setters, so the whole collection can be replaced as well as
	/// changed in place.
	/// </summary>
	ObservableCollection<IDropdownItem> SelectedAssignees { get; set; }

	DateTimeOffset? DateRequired { get; set; }

	DateTimeOffset? CreatedOn { get; set; }

	DateTimeOffset? DateOpened { get; set; }

	/// <summary>
	/// The opened and closed pending flags are read-only and sit beside their settable dates.
	/// </summary>
	bool IsDateOpenedPending { get; }

	DateTimeOffset? DateClosed { get; set; }

	bool IsDateClosedPending { get; }

	User? CreatedBy { get; set; }

	/// <summary>
	/// IsWorkflowStatusClosed is read-only, so implementations compute it rather than letting it be
	/// set.
	/// </summary>
	bool IsWorkflowStatusClosed { get; }

	string CreatedByFormatted { get; }

	/// <summary>
	/// The commands are settable, so whoever builds the view model can supply them.
	/// </summary>
	ICommand SelectDateCommand { get; set; }

	ICommand StatusChangedCommand { get; set; }

	string TitleLabel { get; }

	string NumberLabel { get; }

	string ReferenceLabel { get; }

	string AssigneesLabel { get; }

	string DateLabel { get; }

	string StatusLabel { get; }

	string TitlePlaceholder { get; }

	string ReferencePlaceholder { get; }

	string RaisedByLabel { get; }

	string OpenedDateLabel { get; }

	string ClosedDateLabel { get; }

	string PriorityLabel { get; }

	ObservableList<IStatusDropdownItem> Priorities { get; }

	IStatusDropdownItem? SelectedPriority { get; set; }

	ICommand PriorityChangedCommand { get; set; }

	/// <summary>
	/// Cost and schedule impact are nullable decimals, so "not set" is different from zero.
	/// </summary>
	decimal? CostImpact { get; set; }

	decimal? ScheduleImpact { get; set; }

	ObservableCollection<IDropdownItem> Disciplines { get; }

	ObservableCollection<IDropdownItem> SelectedDisciplines { get; set; }
}
