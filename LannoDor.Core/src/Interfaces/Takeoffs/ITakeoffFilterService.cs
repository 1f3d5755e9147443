/*
 * Declares takeoff filtering. It holds the selected template, label and tag ids, an active flag
 * mirrored by a settable subject, and an observable filter count. It decides per annotation
 * whether the annotation stays visible. Filters are set up for a project, counted, persisted and
 * reset.
 */
using System.Reactive.Subjects;
using LannoDor.Core.Extensions;
using LannoDor.Core.ViewModels.Editor;
using LannoDor.Core.ViewModels.Filters;

namespace LannoDor.Core.Interfaces.Takeoffs;

public interface ITakeoffFilterService
{
	List<FilterItemViewModel> TakeoffFilters { get; }

	ObservableList<int> TakeoffTemplateFilters { get; }

	ObservableList<int> TakeoffLabelFilters { get; }

	ObservableList<int> TakeoffTagFilters { get; }

	IObservable<bool> GetAndObserveTakeoffFiltersIsActive();

	bool TakeoffFiltersActive { get; set; }

	/// <summary>
	/// The subject is settable, so implementations and callers can replace the stream that the
	/// active flag is pushed through.
	/// </summary>
	ISubject<bool> TakeoffFilterIsActive { get; set; }

	IObservable<int> GetAndObserveNbTakeoffFilters();

	ObservableList<FilterItemViewModel> GetTakeoffFilters();

	/// <returns>True if the measure should be visible</returns>
	bool FilterAnnotationForVisibility(SmartPathAnnotationViewModel smartPathAnnotation);

	/// <summary>
	/// The name implies setup runs only when needed for the given project.
	/// </summary>
	Task SetupFiltersIfNeeded(Guid projectId);

	void ResetFiltersContext();

	void UpdateNbFilters();

	Task PersistFilters();

	void ResetFilters();
}
