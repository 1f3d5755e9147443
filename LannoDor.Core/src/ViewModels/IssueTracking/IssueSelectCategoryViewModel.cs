/*
 * Shows the project's issue categories so one can be picked when creating an issue, with search
 * filtering, an editing mode and deletion. Items is rebuilt from
 * IssueTrackingService.IssueCategories in three cases: at construction, whenever that collection
 * raises CollectionChanged, and whenever SearchQuery changes. Category update messages patch the
 * shown items in place instead. Prepare stores the annotation id, document id and entry-point flag
 * from navigation. SelectCategory later uses all three, and Cancel uses the annotation id. Picking
 * a category in editing mode opens the edit modal; otherwise it starts a new issue with that
 * category and opens its detail view.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Models.Navigation;
using LannoDor.Client.Entities.IssueTracking;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Messages;
using LannoDor.Core.ViewModels.Annotations;
using LannoDor.Core.ViewModels.IssueTracking.Modals;

namespace LannoDor.Core.ViewModels.IssueTracking
{
    public class IssueSelectCategoryViewModel : BaseIssueTrackingViewModel
    {
        public bool IsEntryPoint
        {
            get => _isEntryPoint;
            set => SetProperty(ref _isEntryPoint, value);
        }

        public string SearchQuery
        {
            get => _searchQuery;
            set
            {
                // SetProperty returns true only when the value actually changed, so setting the
                // same query again does not rebuild the list.
                if (SetProperty(ref _searchQuery, value))
                {
                    SetItems();
                }
            }
        }

        public bool IsEditing
        {
            get => _isEditing;
            set => SetProperty(ref _isEditing, value);
        }

        public ObservableList<SelectableIssueListItemViewModel> Items
        {
            get => _items;
            set => SetProperty(ref _items, value);
        }

        /// <summary>
        /// Has no backing field, so ToggleEditingMode raises its change notification by hand after
        /// flipping IsEditing.
        /// </summary>
        public string EditingTitle => IsEditing ? Localize("done") : Localize("edit");

        public ICommand CreateCategoryCommand { get; private set; }

        public ICommand CategorySelectedCommand { get; private set; }

        public ICommand DeleteCategoryCommand { get; private set; }

        public ICommand ToggleEditingModeCommand { get; private set; }

        public ICommand CancelCommand { get; private set; }

        public ICommand ShowContextMenuCommand { get; private set; }

        /// <summary>
        /// Created up front because the constructor calls SetItems, which clears this list before
        /// anything is added.
        /// </summary>
        private ObservableList<SelectableIssueListItemViewModel> _items = new ObservableList<SelectableIssueListItemViewModel>();
        private bool _isEntryPoint;
        private string _searchQuery;
        private bool _isEditing;
        /// <summary>
        /// Read in Prepare. When set, selecting a category attaches the new issue to this
        /// annotation, and cancelling removes the annotation.
        /// </summary>
        private Guid? _annotationId;
        private Guid? _documentId;
        private readonly IAnnotationService _annotationService;

        public IssueSelectCategoryViewModel(IAnnotationService annotationService) : base()
        {
            _annotationService = annotationService;

            // Fills the list with the categories already known before listening for later changes.
            SetItems();

            // Any add, remove or reset in the service's category collection triggers a full
            // rebuild, so deleted or newly created categories show up here.
            SubscribeWithPersistence(
                Observable.FromEventPattern<NotifyCollectionChangedEventHandler, NotifyCollectionChangedEventArgs>(
                    h => IssueTrackingService.IssueCategories.CollectionChanged += h,
                    h => IssueTrackingService.IssueCategories.CollectionChanged -= h
                ),
                obj => SetItems()
            );

            // Edits to an existing category arrive as a message and only change the matching
            // item's acronym and title, keeping the rest of the list as is.
            _messenger.SubscribeOnMainThread<IssueCategoryUpdatedMessage>(message => UpdateCategory(message.Category))
                .DisposeWith(Subscriptions);
        }

        public override void Prepare(LegacyNavigationModel parameter)
        {
            _annotationId = parameter.Get<Guid?>(
                "annotationId",
                id => id.SafeToNullableGuid()
            );

            _documentId = parameter.Get<Guid?>(
                "documentId",
                id => id.SafeToNullableGuid()
            );

            IsEntryPoint = parameter.Get<bool>(
                    "isEntryPoint",
                    b => b.SafeToBool()
                );
        }

        protected override void InitCommands()
        {
            base.InitCommands();

            CreateCategoryCommand = CommandFactory.CreateCommand(
                () => ShowViewModel<EditIssueListModalViewModel, EditIssueListModalNavModel>(
                        new EditIssueListModalNavModel { Mode = IssueListModalMode.Category }
                )
            );

            CategorySelectedCommand = CommandFactory.CreateAsyncCommand<SelectableIssueListItemViewModel>(
                 SelectCategory
            );

            DeleteCategoryCommand = CommandFactory.CreateAsyncCommand<SelectableIssueListItemViewModel>(
               DeleteCategory
            );

            ToggleEditingModeCommand = CommandFactory.CreateCommand(ToggleEditingMode);
            CancelCommand = CommandFactory.CreateCommand(Cancel);

            ShowContextMenuCommand = CommandFactory.CreateCommand<object>(sender =>
                ShowPopoverViewModel<IssuesCategoryContextMenuViewModel>(sender));
        }

        /// <summary>
        /// Leaving the view while editing goes through ToggleEditingMode rather than setting
        /// IsEditing directly, so EditingTitle is refreshed as well.
        /// </summary>
        public override void ViewWillDisappear()
        {
            base.ViewWillDisappear();

            if (IsEditing)
            {
                ToggleEditingMode();
            }
        }

        /// <summary>
        /// Clears and refills Items. Each item is marked selected when its Id equals the current
        /// issue's category Id; with no current issue or no category, none is selected. A null or
        /// empty query shows every category. Otherwise the match is a case-insensitive substring
        /// test on Title or Acronym: for example, query "EL" keeps a category titled "Electrical"
        /// as well as one with acronym "EL".
        /// </summary>
        private void SetItems()
        {
            Items.Clear();

            var sortedItems = IssueTrackingService.IssueCategories
                .Select(issueCategory =>
                    new SelectableIssueListItemViewModel(issueCategory, IssueTrackingService.CurrentIssue?.Category?.Id == issueCategory.Id)
                );

            if (string.IsNullOrEmpty(SearchQuery))
            {
                Items.AddRange(sortedItems);
            }
            else
            {
                Items.AddRange(sortedItems.Where((ic) => ic.Title.ToLower().Contains(SearchQuery.ToLower()) || ic.Acronym.ToLower().Contains(SearchQuery.ToLower())).ToArray());
            }
        }

        /// <summary>
        /// Only items currently in the list are touched. A category hidden by the search filter is
        /// skipped here.
        /// </summary>
        private void UpdateCategory(IssueCategory updatedCategory)
        {
            var itemCategory = Items.FirstOrDefault(x => x.Id == updatedCategory.Id);

            if (itemCategory != null)
            {
                itemCategory.Acronym = updatedCategory.Acronym;
                itemCategory.Title = updatedCategory.Title;
            }
        }

        /// <summary>
        /// In editing mode, copies the item into an IssueCategory and passes it serialized to the
        /// edit modal with IsEditing set. Otherwise, under a progress indicator, it starts issue
        /// creation for this category and document. It then hands the resulting CurrentIssue to the
        /// stored annotation.
        /// </summary>
        private async Task SelectCategory(SelectableIssueListItemViewModel item)
        {
            if (IsEditing)
            {
                var issueCategory = new IssueCategory
                {
                    Id = item.Id,
                    Title = item.Title,
                    ProjectId = item.ProjectId,
                    Acronym = item.Acronym
                };

                ShowViewModel<EditIssueListModalViewModel, EditIssueListModalNavModel>(new EditIssueListModalNavModel
                {
                    Mode = IssueListModalMode.Category,
                    Value = issueCategory.Serialize(),
                    IsEditing = true
                });
            }
            else
            {
                using (Progress(true, true))
                {
                    await IssueTrackingService.StartNewIssueCreation(item.Id, _documentId);

                    // For the new issues we create an annotation for the issue, which we need to
                    // reference here when saving the new issue to fetch all location information
                    // from the annotation into the issue.
                    if (_annotationId != null)
                    {
                        var annotation = _annotationService.FindAnnotation(_annotationId.Value);

                        annotation.Issue = IssueTrackingService.CurrentIssue;
                    }
                }

                // On iOS the detail modal opens on top, with IssuesViewModel passed as its type
                // argument, and this view stays open. On other platforms this view is closed
                // first, and IsEntryPoint is forwarded to the detail modal.
                if (DeviceInfo.IsIos())
                {
                    ShowModalViewModel<IssueDetailViewModel>(false, typeof(IssuesViewModel), new
                    {
                        annotationId = _annotationId?.ToString()
                    });
                }
                else
                {
                    await NavigationService.Close(this);
                    ShowModalViewModel<IssueDetailViewModel>(IsEntryPoint, null, new
                    {
                        annotationId = _annotationId?.ToString()
                    });
                }
            }
        }

        /// <summary>
        /// Nothing happens unless the system alert is confirmed. The category is then looked up
        /// again in the service by Id, and if it is no longer there the delete call is skipped.
        /// </summary>
        private async Task DeleteCategory(SelectableIssueListItemViewModel item)
        {
            var shouldDelete = await AsyncAlert.ShowSystem(
                Localize("issues_category_delete_title"),
                Localize("issues_category_delete_message"),
                Localize("delete"),
                Localize("cancel")
            );

            if (shouldDelete)
            {
                using (Progress(true, true, "progress_loading"))
                {
                    var issueCategory = IssueTrackingService.IssueCategories.FirstOrDefault(ic => ic.Id == item.Id);

                    if (issueCategory != null)
                    {
                        await IssueTrackingService.DeleteIssueCategory(issueCategory);
                    }
                }
            }
        }

        /// <summary>
        /// Without permission to manage categories this does nothing, so editing mode can never be
        /// turned on.
        /// </summary>
        private void ToggleEditingMode()
        {
            if (IssueTrackingService.CanManageIssueCategories)
            {
                IsEditing = !IsEditing;
                RaisePropertyChanged(() => EditingTitle);
            }
        }

        private void Cancel()
        {
            // If this is a request to add a new issue, but need to cancel now, the annotation we created
            // temporarily needs to be removed as it's not an "official" annotation.
            if (_annotationId != null)
            {
                var annotation = _annotationService.FindAnnotation(_annotationId.Value);
                _annotationService.RemoveAnnotation(annotation);
            }

            NavigationService.Close(this);
        }
    }
}
