/*
 * Offers two commands that contact support, one by email and one by phone, through the application
 * service. InitCommands builds both commands with the command factory. Each handler awaits its
 * service call wrapped with Safe.
 */
using System.Threading.Tasks;
using System.Windows.Input;
using LannoDor.Core.Extensions;
using LannoDor.Core.Services;

namespace LannoDor.Core.ViewModels
{
    public class SubscriptionMoreInfoViewModel : BaseViewModel
    {
        private readonly ApplicationService _applicationService;

        public ICommand EmailCommand { get; private set; }
        public ICommand CallCommand { get; private set; }

        public SubscriptionMoreInfoViewModel(ApplicationService applicationService)
        {
            _applicationService = applicationService;
        }

        protected override void InitCommands()
        {
            base.InitCommands();

            EmailCommand = CommandFactory.CreateAsyncCommand(EmailSupport);
            CallCommand = CommandFactory.CreateAsyncCommand(CallSupport);
        }

        private async Task EmailSupport()
        {
            // The email body is left empty; only the localized subject and a single recipient are
            // filled in.
            await _applicationService.ComposeEmail(Localize("more_info_email_subject"), string.Empty,
                new[] { "support@company.example" }).Safe();
        }

        private async Task CallSupport()
        {
            await _applicationService.Call("15550100000").Safe();
        }
    }
}
