/*
 * Declares issue filter state. It has a settable list of filter view models and a selected filter.
 * There is one ObservableList for each filter dimension: categories, general options, lists,
 * locations, assignees, statuses, priorities, custom values and recent changes. The active state
 * is held both as a bool and as an ISubject<bool>, and filter counts come as observables,
 * including a separate one for the document view.
 */
using LannoDor.Client.Entities.IssueTracking;
using LannoDor.Core.Extensions;
using System;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using LannoDor.Core.ViewModels.Annotations;
using System.Collections.Generic;
using LannoDor.Core.ViewModels.IssueTracking;

namespace LannoDor.Core.Interfaces
{
    public interface IIssuesFilterService
    {
        List<IssueFilterItemViewModel> IssueFilters { get; set; }
        IssueFilterItemViewModel SelectedFilter { get; set; }
        ObservableList<Guid> IssueCategoryFilters { get; }
        ObservableList<IssueGeneral> IssueGeneralFilters { get; }
        ObservableList<Guid> IssueListFilters { get; }
        ObservableList<Guid> IssueLocationFilters { get; }
        ObservableList<Guid> IssueAssigneeFilters { get; }
        ObservableList<IssueStatus> IssueStatusFilters { get; }
        ObservableList<Guid> IssuePriorityFilters { get; }
        ObservableList<Guid> IssueCustomValueFilters { get; }
        ObservableList<IssueRecentChange> IssueRecentChangesFilters { get; }
        bool IssueFilterActive { get; set; }
        /// <summary>
        /// Settable, so the subject instance can be replaced along with the bool above.
        /// </summary>
        ISubject<bool> IssueFilterIsActive { get; set; }
        bool IssueFilterHideAll { get; }
        /// <summary>
        /// Returns a bool for one annotation, so callers can test annotations one at a time without
        /// awaiting.
        /// </summary>
        bool FilterAnnotationForVisibility(AnnotationViewModel annotation);
        IObservable<bool> GetAndObserveIssueIsActive();
        IObservable<int> GetAndObserveNbIssuesFilters();
        IObservable<int> GetAndObserveNbIssuesFiltersForDocument();
        /// <summary>
        /// Takes isDocumentView and returns a new ObservableList of filter items.
        /// </summary>
        ObservableList<IssueFilterItemViewModel> GetIssuesFilters(bool isDocumentView);
        /// <summary>
        /// Takes the project id and two annotation flags, and is the only asynchronous member here.
        /// </summary>
        Task PersistFilters(Guid projectId, bool hideAllAnnotation, bool onlyMyAnnotation);
        void ResetFilters();
        void ResetFiltersContext();
        void SetupFiltersIfNeeded();
        void UpdateNbFilters();
    }
}
