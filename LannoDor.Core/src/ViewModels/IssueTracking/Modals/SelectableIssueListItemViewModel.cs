/*
 * Presents an issue list as a selectable row with a title and an optional acronym. Id, ProjectId
 * and Title are copied from the IIssueList in the constructor. Selection changes can be observed
 * as the item itself.
 */
using System.Reactive.Linq;
using LannoDor.Client.Entities.IssueTracking;
using LannoDor.Core.ViewModels.Browse;

namespace LannoDor.Core.ViewModels.IssueTracking.Modals
{
    public class SelectableIssueListItemViewModel : SelectableItemViewModel
    {
        private string _title;
        private bool _hasAcronym;
        private string _acronym;

        public Guid Id { get; set; }
        public Guid ProjectId { get; set; }

        public SelectableIssueListItemViewModel(IIssueList issueList, bool selected = false)
        {
            // A category is recognized by its runtime type. For any other IIssueList, category is
            // null, so Acronym becomes null and HasAcronym becomes false.
            IssueCategory category = issueList as IssueCategory;
            Id = issueList.Id;
            Acronym = category?.Acronym;
            // HasAcronym depends only on whether the list is a category, so a category whose
            // Acronym is null or empty still reports true.
            HasAcronym = category != null;
            Title = issueList.Title;
            ProjectId = issueList.ProjectId;
            Selected = selected;
        }

        public string Title
        {
            get => _title;
            set => SetProperty(ref _title, value);
        }
        public bool HasAcronym
        {
            get => _hasAcronym;
            set => SetProperty(ref _hasAcronym, value);
        }
        public string Acronym
        {
            get => _acronym;
            set => SetProperty(ref _acronym, value);
        }

        /// <summary>
        /// Each selection change is reported as this instance, so a subscriber can see which item
        /// changed.
        /// </summary>
        public IObservable<SelectableIssueListItemViewModel> IssueListSelectedChanged() => SelectedChanged().Select(_ => this);
    }
}
