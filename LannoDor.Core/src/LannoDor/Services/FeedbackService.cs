/*
 * Sends the app's log file by email and then tells the user whether it worked. ShowFeedbackPage
 * only forwards to the virtual ShowFeedbackPageInternal, so a subclass can change the flow. The
 * internal method builds a body from the signed-in account's email and the app version, asks
 * IApplicationService to prepare an email with the logger's log file attached, sends it, and shows
 * a localized system alert.
 */
using System.Threading.Tasks;
using MvvmCross.Localization;
using LannoDor.Client.Entities;
using LannoDor.Core.Interfaces;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.Services;
using LannoDor.Logging;

namespace LannoDor.Services
{
    public class FeedbackService : IFeedbackService
    {
        private readonly IApplicationService _applicationService;
        private readonly IAsyncAlert _asyncAlert;
        private readonly IDeviceInfo _deviceInfo;
        private readonly IAccountService _accountService;
        private readonly IMvxLanguageBinder _lang;
        private readonly ILogger _logger;

        public FeedbackService(IApplicationService applicationService,
            IAsyncAlert asyncAlert,
            IDeviceInfo deviceInfo,
            IAccountService accountService,
            IMvxLanguageBinder lang,
            ILoggerFactory loggerFactory)
        {
            _applicationService = applicationService;
            _asyncAlert = asyncAlert;
            _deviceInfo = deviceInfo;
            _accountService = accountService;
            _lang = lang;
            _logger = loggerFactory.GetLogger<FeedbackService>();
        }
        public async  Task ShowFeedbackPage()
        {
            await ShowFeedbackPageInternal();
        }

        protected virtual async Task ShowFeedbackPageInternal()
        {
            // Reads _accountService.Account.Email, so an account needs to be present here.
            string body = @"CurrentUser: " + _accountService.Account.Email + @" AppVersion: " + _deviceInfo.AppVersion;
            string[] recipients = { @"logs@rennotec.com" };
            // The subject names the device platform, and the log file is attached under the name
            // logfile.txt.
            Email email = _applicationService.PrepareEmail(recipients, "LannoDor " + _deviceInfo.Platform + " Logs", body, _logger.GetLogFilePath(), @"logfile.txt", false);
            var success = await _applicationService.SendEmail(email);   
            // The alert appears after every send, with the success or failure text picked from the
            // result of SendEmail.
            await _asyncAlert.ShowSystem(_lang.GetText("menu_item_sendlogs"),
                _lang.GetText(success ? "contactsupport_success" : "contactsupport_fail"), _lang.GetText("ok"), null);
        }
    }
}
