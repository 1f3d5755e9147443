// Replaces MvvmCross for this project: builds each view model through the app's locator (and so
// the IoC container), runs its lifecycle in order and hands it to the host's presenter.
using System;
using System.Threading;
using System.Threading.Tasks;
using MvvmCross.Navigation.EventArguments;
using MvvmCross.Presenters;
using MvvmCross.ViewModels;

namespace MvvmCross.Navigation
{
    public class MvxNavigationService : IMvxNavigationService
    {
        private IMvxViewModelLocator Locator(MvxViewModelRequest request)
        {
            return Mvx.IoCProvider.TryResolve<IMvxApplication>(out var application)
                ? application.FindViewModelLocator(request)
                : new MvxDefaultViewModelLocator();
        }

        private static IMvxViewPresenter Presenter()
        {
            return Mvx.IoCProvider.TryResolve<IMvxViewPresenter>(out var presenter) ? presenter : null;
        }

        public Task<bool> Navigate(Type viewModelType, IMvxBundle presentationBundle = null, CancellationToken cancellationToken = default)
        {
            return Navigate(new MvxViewModelRequest(viewModelType), presentationBundle, cancellationToken);
        }

        /// <summary>
        /// Builds the request's view model with its ParameterValues as the bundle (the legacy
        /// way of passing parameters, as presentation hints carry them) and shows it.
        /// </summary>
        public Task<bool> Navigate(MvxViewModelRequest request, IMvxBundle presentationBundle = null, CancellationToken cancellationToken = default)
        {
            var viewModel = Locator(request).Load(request.ViewModelType, new MvxBundle(request.ParameterValues), null, new MvxNavigateEventArgs(request.ViewModelType));
            return Show(viewModel, presentationBundle, cancellationToken);
        }

        public Task<bool> Navigate<TViewModel>(IMvxBundle presentationBundle = null, CancellationToken cancellationToken = default)
            where TViewModel : IMvxViewModel
        {
            return Navigate(typeof(TViewModel), presentationBundle, cancellationToken);
        }

        public Task<bool> Navigate<TViewModel, TParameter>(TParameter param, IMvxBundle presentationBundle = null, CancellationToken cancellationToken = default)
            where TViewModel : IMvxViewModel<TParameter>
        {
            var viewModel = Load<TParameter>(typeof(TViewModel), param, presentationBundle);
            return Show(viewModel, presentationBundle, cancellationToken);
        }

        /// <summary>
        /// Completes with the result that the view model is closed with (Close with a result);
        /// cancelled when it goes away without one.
        /// </summary>
        public async Task<TResult> Navigate<TViewModel, TParameter, TResult>(TParameter param, IMvxBundle presentationBundle = null, CancellationToken cancellationToken = default)
            where TViewModel : IMvxViewModel<TParameter, TResult>
        {
            var viewModel = (IMvxViewModel<TParameter, TResult>)Load<TParameter>(typeof(TViewModel), param, presentationBundle);
            var closeCompletion = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);
            viewModel.CloseCompletionSource = closeCompletion;

            using (cancellationToken.Register(() => closeCompletion.TrySetCanceled()))
            {
                await Show(viewModel, presentationBundle, cancellationToken);
                var result = await closeCompletion.Task;
                return result is TResult typed ? typed : default;
            }
        }

        private IMvxViewModel Load<TParameter>(Type viewModelType, TParameter param, IMvxBundle presentationBundle)
        {
            var request = new MvxViewModelRequest(viewModelType, null, presentationBundle?.Data);
            return Locator(request).Load(viewModelType, param, new MvxBundle(), null, new MvxNavigateEventArgs(viewModelType));
        }

        /// <summary>
        /// The view's side of the lifecycle runs here, around the presenter: ViewCreated, Show,
        /// ViewAppearing, ViewAppeared; then Initialize (started by the locator) is awaited.
        /// </summary>
        private async Task<bool> Show(IMvxViewModel viewModel, IMvxBundle presentationBundle, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            viewModel.ViewCreated();
            var presenter = Presenter();
            var shown = presenter == null || await presenter.Show(new MvxViewModelInstanceRequest(viewModel, presentationBundle?.Data));
            viewModel.ViewAppearing();
            viewModel.ViewAppeared();

            if (viewModel.InitializeTask != null)
                await viewModel.InitializeTask;

            return shown;
        }

        /// <summary>
        /// ViewDisappearing, the presenter's Close, ViewDisappeared, then ViewDestroy; a view model
        /// still waited on for a result is then cancelled by its ViewDestroy.
        /// </summary>
        public async Task<bool> Close(IMvxViewModel viewModel, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();

            viewModel.ViewDisappearing();
            var presenter = Presenter();
            var closed = presenter == null || await presenter.Close(viewModel);
            viewModel.ViewDisappeared();
            viewModel.ViewDestroy(true);
            return closed;
        }

        /// <summary>
        /// Hands the result to the caller that navigated with Navigate&lt;TViewModel, TParameter,
        /// TResult&gt;, then closes the view model.
        /// </summary>
        public Task<bool> Close<TResult>(IMvxViewModelResult<TResult> viewModel, TResult result, CancellationToken cancellationToken = default)
        {
            viewModel.CloseCompletionSource?.TrySetResult(result);
            return Close(viewModel, cancellationToken);
        }

        public Task<bool> ChangePresentation(MvxPresentationHint hint, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var presenter = Presenter();
            return presenter == null ? Task.FromResult(false) : presenter.ChangePresentation(hint);
        }
    }
}
