/*
 * Shared base for project browse screens. It owns a navigation menu and a recently viewed list,
 * builds both through the IoC container and links the menu back to this view model. Prepare must
 * run before Initialize: it stores ProjectId and resets the browse service's search query, and
 * Initialize then hands that id to the recent documents list and initializes both children. The
 * view's appear and disappear calls are passed on to both children, and CloseSideViews only
 * publishes a message.
 */
using Models.Navigation;
using MvvmCross;
using MvvmCross.ViewModels;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Messages;
using LannoDor.Core.ViewModels;
using LannoDor.Core.ViewModels.Browse;
using LannoDor.Logging;
using System;
using System.Threading.Tasks;

namespace ViewModels.Browse
{
    public class BaseBrowseViewModel : BaseViewModel, IBaseBrowseViewModel, IMvxViewModel
    {
        protected readonly IProjectBrowseService _projectBrowseService;

        public Guid ProjectId { get; set; }

        public Guid? WorkflowTypeId { get; set; }

        public NavigationMenuViewModel NavigationMenuViewModel { get; }

        public RecentlyViewedViewModel RecentDocumentsViewModel { get; }

        public BaseBrowseViewModel(IProjectBrowseService projectBrowseService)
        {
            _projectBrowseService = projectBrowseService;
            // The children are built here rather than injected, so each browse view model gets its
            // own pair.
            RecentDocumentsViewModel = Mvx.IoCProvider.IoCConstruct<RecentlyViewedViewModel>();
            NavigationMenuViewModel = Mvx.IoCProvider.IoCConstruct<NavigationMenuViewModel>();
            // The menu keeps a reference back to this view model as the one that called it.
            NavigationMenuViewModel.CallingViewModel = this;

        }

        public override void Prepare(LegacyNavigationModel parameter)
        {
            // If the projectId key is missing, the result is Guid.Empty without calling the
            // converter, and the overload below then logs a warning.
            this.Prepare(parameter.Get<Guid>("projectId", p => p.SafeToGuid()));
        }

        protected void Prepare(Guid projectId)
        {
            ProjectId = projectId;
            // An empty id is only logged, not rejected, so preparation still goes on.
            if (ProjectId == Guid.Empty)
            {
                Logger.Warn("Invalid project id : document list may be inaccurate.");
            }
            // Resetting the search query here means each browse screen starts without a search
            // left over from an earlier screen.
            _projectBrowseService.ResetSearchQuery();
        }

        public override async Task Initialize()
        {
            await base.Initialize();

            // This is copied here and not in the constructor because ProjectId is only set by
            // Prepare, which MvvmCross runs before Initialize.
            RecentDocumentsViewModel.ProjectId = ProjectId;
            // Awaited in turn, so the menu finishes initializing before the recent documents list
            // starts.
            await NavigationMenuViewModel.Initialize();
            await RecentDocumentsViewModel.Initialize();

        }

        public override void ViewWillAppear(bool isFirstTime)
        {
            base.ViewWillAppear(isFirstTime);
            // Both children get the same first-time flag after the base class has handled it.
            RecentDocumentsViewModel.ViewWillAppear(isFirstTime);
            NavigationMenuViewModel.ViewWillAppear(isFirstTime);
        }

        public override void ViewWillDisappear()
        {
            base.ViewWillDisappear();
            RecentDocumentsViewModel.ViewWillDisappear();
            NavigationMenuViewModel.ViewWillDisappear();
        }

        /// <summary>
        /// This closes all the final open views that were attached to a folder.
        /// (BaseProjectViewController)
        /// </summary>
        protected void CloseSideViews()
        {
            // Only publishes the message, with this view model as sender; subscribers do the
            // actual closing.
            _messenger.Publish(new CloseSideViewsMessage(this));
        }
    }
}
