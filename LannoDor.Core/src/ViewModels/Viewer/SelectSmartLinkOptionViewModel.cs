/*
 * Offers the two smart-link actions of a DocumentViewerViewModel and forwards each one to that
 * caller, which must be set first.
 */
using MvvmCross.Commands;

namespace LannoDor.Core.ViewModels.Viewer
{
    public class SelectSmartLinkOptionViewModel : BaseViewModel, IHasCallingViewModel<DocumentViewerViewModel>
    {
        public static string StaticContext = "SelectSmartLinkOptionViewModel";

        private IMvxCommand _togglePotentialSmartLinks;
        private IMvxCommand _toggleAddSmartLink;

        public override string Context => StaticContext;

        public DocumentViewerViewModel CallingViewModel { get; set; }

        public IMvxCommand TogglePotentialSmartLinks => _togglePotentialSmartLinks ?? (_togglePotentialSmartLinks = new MvxCommand<object>(originatingView =>
        {
            // Closes this option view before toggling the potential links and passes the
            // originating view through. Adding a smart link forwards without closing.
            CallingViewModel.Close(StaticContext);
            CallingViewModel.TogglePotentialSmartLinks.Execute(originatingView);
        }));

        public IMvxCommand ToggleAddSmartLink => _toggleAddSmartLink ?? (_toggleAddSmartLink = new MvxCommand(() =>
        {
            CallingViewModel.ToggleAddSmartLink.Execute();
        }));
    }
}
