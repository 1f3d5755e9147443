/*
 * Relays the share popover's closing to the comparer view that opened it, by clearing that view's
 * share-popup flag.
 */
using LannoDor.Core.Services;

namespace LannoDor.Core.ViewModels.Viewer.Popovers;

public class CompareShareViewModel : BaseShareViewModel, IHasCallingViewModel<ComparerViewViewModel>
{
    public CompareShareViewModel(ApplicationService applicationService) : base(applicationService) { }

    public override void ViewWillDisappear()
    {
        // CallingViewModel must be assigned before the view disappears; the flag is cleared before
        // the base teardown runs.
        CallingViewModel.IsSharePopupVisible = false;
        base.ViewWillDisappear();
    }
    public ComparerViewViewModel CallingViewModel { get; set; }
}
