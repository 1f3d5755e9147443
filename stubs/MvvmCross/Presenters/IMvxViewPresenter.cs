// Replaces MvvmCross for this project: where navigation hands what is to be shown. The host
// implements it and registers it in the container (Mvx.IoCProvider.RegisterSingleton<IMvxViewPresenter>);
// navigation resolves it on each call, so it may be registered at any time before the first one.
using System.Threading.Tasks;
using MvvmCross.ViewModels;

namespace MvvmCross.Presenters
{
    public interface IMvxViewPresenter
    {
        /// <summary>
        /// Shows a view for the request; navigation passes an MvxViewModelInstanceRequest that
        /// carries the built view model. Navigation itself runs the shown view model's View*
        /// lifecycle (and, on Close, the closed one's); a presenter that covers or uncovers other
        /// view models calls theirs. Hints that name a view model to show carry an
        /// MvxViewModelRequest, which IMvxNavigationService.Navigate(request) builds and shows.
        /// </summary>
        Task<bool> Show(MvxViewModelRequest request);

        Task<bool> Close(IMvxViewModel viewModel);

        Task<bool> ChangePresentation(MvxPresentationHint hint);
    }
}
