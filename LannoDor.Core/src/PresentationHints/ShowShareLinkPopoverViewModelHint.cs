/*
 * Presentation hint carrying a link to share and the view the share popover comes from.
 */
using MvvmCross.ViewModels;

namespace LannoDor.Core.PresentationHints;

public class ShowShareLinkPopoverViewModelHint : MvxPresentationHint
{
    public ShowShareLinkPopoverViewModelHint(object originatingView, string link) : base()
    {
        OriginatingView = originatingView;
        Link = link;
    }

    public object OriginatingView { get; }

    public string Link { get; }
}
