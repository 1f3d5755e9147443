/*
 * Base view models for issue tracking screens. Construction resolves the project service and the
 * issue tracking service from the MvvmCross container, so subclasses can use both once their own
 * constructor runs.
 */
using MvvmCross;
using MvvmCross.ViewModels;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Services;

namespace LannoDor.Core.ViewModels.IssueTracking
{
    public class BaseIssueTrackingViewModel : BaseViewModel
    {
        /// <summary>
        /// Global IssueTracking service for API calls
        /// </summary>
        public IssueTrackingService IssueTrackingService { get; }

        protected IProjectService ProjectService { get; }


        public BaseIssueTrackingViewModel()
        {
            ProjectService = Mvx.IoCProvider.Resolve<IProjectService>();

            IssueTrackingService = Mvx.IoCProvider.Resolve<IssueTrackingService>();
        }
    }

    public abstract class BaseIssueTrackingViewModel<TParameter> : BaseIssueTrackingViewModel, IMvxViewModel<TParameter>
    {
        /// <summary>
        /// Does nothing by default; subclasses override it to receive their navigation parameter.
        /// </summary>
        public virtual void Prepare(TParameter parameter)
        {
        }
    }
}
