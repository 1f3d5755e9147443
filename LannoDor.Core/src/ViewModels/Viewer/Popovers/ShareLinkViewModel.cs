/*
 * Share popover for links that adds nothing to the base share view model.
 */
using LannoDor.Core.Services;

namespace LannoDor.Core.ViewModels.Viewer.Popovers;

public class ShareLinkViewModel : BaseShareViewModel
{
    public ShareLinkViewModel(ApplicationService applicationService) : base(applicationService)
    {
    }
}
