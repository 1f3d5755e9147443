/*
 * Shown after an account has been deleted. Prepare stores whether the user was the owner in
 * IsOwner. NavigateToLoginCommand closes every modal, resets navigation to email selection and
 * records an analytics event.
 */
using System.Windows.Input;
using MvvmCross;
using MvvmCross.ViewModels;
using LannoDor.Core.PlatformIntegrations;

namespace LannoDor.Core.ViewModels.Preferences
{
    public class AccountDeletedViewModel
        : BaseViewModel, IMvxViewModel<bool>
    {
        public ICommand NavigateToLoginCommand { get; private set; }

        public bool IsOwner { get; set; }

        protected override void InitCommands()
        {
            base.InitCommands();
            NavigateToLoginCommand = CommandFactory.CreateAsyncCommand(NavigateToLogin);
        }

        /// <summary>
        /// Navigation starts before the analytics event is sent, because ShowViewModelAndClearTop
        /// is not awaited, so the screen change does not wait on the tracking call.
        /// </summary>
        private async Task NavigateToLogin()
        {
            await CloseAllModal();
            ShowViewModelAndClearTop<EmailSelectionViewModel>();

            var pendoAnalyticsService = Mvx.IoCProvider.Resolve<IAnalyticsService>();
            await pendoAnalyticsService.TrackEvent("account_deleted_successfully");
        }

        public void Prepare(bool parameter)
        {
            IsOwner = parameter;
        }
    }
}
