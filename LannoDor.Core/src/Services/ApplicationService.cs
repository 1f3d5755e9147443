/*
 * Sends email for the app and opens the platform mail composer or phone dialer, choosing between
 * the device's own mail client and a server endpoint reached through ApplicationServiceClient. The
 * string-based SendEmail first asks the device whether a mail client is set up. Without one, it
 * stops with an alert when offline, or asks the user for addresses and later posts an Email built
 * by PrepareEmail to the endpoint. With a client, it composes the mail there and falls back to the
 * endpoint only if composing reports failure. Dialogs run through the main-thread dispatcher, and
 * alert, prompt and progress texts are resource keys passed through Localize.
 */
using MvvmCross;
using MvvmCross.Base;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using LannoDor.Client;
using LannoDor.Client.Entities;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.Services.Entities;
using LannoDor.Core.ViewModels;
using LannoDor.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Security.Cryptography;
using System.Threading.Tasks;
using EmailAttachment = LannoDor.Client.Entities.EmailAttachment;

namespace LannoDor.Core.Services;

public class ApplicationService : IApplicationService
{
    private readonly ApplicationServiceClient _applicationServiceClient;
    private readonly IDeviceInfo _deviceInfo;
    private readonly IAsyncAlert _asyncAlert;
    private readonly IMvxLanguageBinder _mvxLanguageBinder;
    private readonly IConnectivityService _connectivityService;
    private IMvxMainThreadAsyncDispatcher _mainThreadDispatcher;

    public ApplicationService(ApplicationServiceClient applicationServiceClient,
        IDeviceInfo deviceInfo,
        IAsyncAlert asyncAlert,
        IMvxLanguageBinder mvxLanguageBinder,
        IMvxMainThreadAsyncDispatcher dispatcher,
        IConnectivityService connectivityService)
    {
        _applicationServiceClient = applicationServiceClient;
        _deviceInfo = deviceInfo;
        _asyncAlert = asyncAlert;
        _mvxLanguageBinder = mvxLanguageBinder;
        _mainThreadDispatcher = dispatcher;
        _connectivityService = connectivityService;
    }

    /// <summary>Sends an email via the email endpoint.
    /// </summary>
    /// <param name="email">The email to send.</param>
    /// <returns>True if the email was sent successfully.</returns>
    public async Task<bool> SendEmail(Email email)
    {
        // When offline, the method returns false at once without calling the client.
        if (!_connectivityService.IsConnected)
        {
            return false;
        }

        var result = await _applicationServiceClient.SendEmail(email);
        return result.IsSuccessful;
    }

    /// <summary>Sends an email.
    /// </summary>
    /// <param name="subject">The email subject.</param>
    /// <param name="body">The email body.</param>
    /// <param name="attachmentContent">An ataachment content as byte array. The is no attachment if null.</param>
    /// <param name="attachmentName">The attachment name.</param>
    /// <param name="progressText">An optionally progress text.</param>
    /// <param name="fileType">The attachment file type.</param>
    /// <returns>A task.</returns>
    public async Task SendEmail(string subject, string body, byte[] attachmentContent = null, string attachmentName = "Attachment", string progressText = "loading_please_wait", FileType fileType = FileType.Png)
    {
        // useEndpoint and recipients are written inside the main-thread callbacks and read after
        // them. Setting recipients to null abandons the whole send, while the initial empty array
        // means no addresses were asked for yet.
        var useEndpoint = false;
        string[] recipients = { };

        await _mainThreadDispatcher.ExecuteOnMainThreadAsync(async () =>
        {
            var isConfigured = await _deviceInfo.IsMailClientConfigured(attachmentContent != null);
            if (!isConfigured)
            {
                if (!_connectivityService.IsConnected)
                {
                    // Only the alert title differs: WPF shows the connection-problem title and
                    // other platforms the not-configured one. The alert is not awaited.
                    if (_deviceInfo.IsWPF())
                    {
                        _asyncAlert.ShowSystem(Localize("connection_problem"), Localize("mailclient_notconfigured_message"), Localize("ok")).FireAndForget();
                    }
                    else
                    {
                        _asyncAlert.ShowSystem(Localize("mailclient_notconfigured_title"), Localize("mailclient_notconfigured_message"), Localize("ok")).FireAndForget();
                    }
                    // Null makes the check after the callback return before any progress overlay
                    // is shown.
                    recipients = null;
                    return;
                }
                else
                {
                    useEndpoint = true;
                    // A cancelled prompt yields null here and likewise ends the send early.
                    recipients = await this.PromptUserForEmailAddresses();
                }
            }
        });

        if (recipients == null) return;

        // The overlay stays up while the mail is composed and while the endpoint is called, and it
        // is disposed when the block ends, even when Progress returned an empty disposable.
        using (Progress(textKey: progressText))
        {
            if (!useEndpoint)
            {
                await _mainThreadDispatcher.ExecuteOnMainThreadAsync(async () =>
                {
                    // If ComposeMail returns false, the method switches to the endpoint path and
                    // asks for addresses, so a device client that fails can still be replaced by
                    // the server send.
                    useEndpoint = !await _deviceInfo.ComposeMail(recipients, subject, body, true, attachmentContent, fileName: attachmentName, fileType: fileType);

                    if (useEndpoint)
                    {
                        recipients = await this.PromptUserForEmailAddresses();
                    }
                });
            }

            // The endpoint is used only when recipients holds at least one address.
            if (useEndpoint && recipients.Safe().Any())
            {
                var email = PrepareEmail(recipients, subject, body, attachmentContent, attachmentName);
                await SendEmail(email);
            }
        }
    }

    /// <summary>Prepares an email.
    /// </summary>
    /// <param name="recipients">The recipients.</param>
    /// <param name="subject">The subject.</param>
    /// <param name="body">The body.</param>
    /// <param name="attachmentPath">An optional attachment path.</param>
    /// <param name="fileName">An optional file name.</param>
    /// <returns>The email.</returns>
    public Email PrepareEmail(string[] recipients, string subject, string body, string attachmentPath = null, string fileName = null, bool isImage = true)
    {
        byte[] attachment = null;

        // A null or whitespace path means no attachment. With isImage the path goes through the
        // image conversion, otherwise through the plain file read.
        if (!string.IsNullOrWhiteSpace(attachmentPath))
        {
            attachment = isImage ? _deviceInfo.ImagePathToByteArray(attachmentPath) : _deviceInfo.FilePathToByteArray(attachmentPath);
        }

        // The bytes are passed on with fileName, and the byte overload drops the attachment when
        // fileName is blank. A path given without a name therefore produces an email without an
        // attachment.
        return PrepareEmail(recipients, subject, body, attachment, fileName);
    }

    public Email PrepareEmail(string[] recipients, string subject, string body, byte[] attachmentContent, string fileName)
    {
        Email email = new Email
        {
            To = recipients.ToList(),
            Subject = subject,
            Body = body
        };

        // Both content and a non-blank name are needed; for example, content with fileName " "
        // gives an email whose Attachments is never set.
        if (attachmentContent != null && !string.IsNullOrWhiteSpace(fileName))
        {
            email.Attachments = new List<EmailAttachment>
             {
                 new EmailAttachment { FileName = fileName, Content = attachmentContent }
             };
        }

        return email;
    }

    /// <summary>Prompts the user for email addresses if no email client is found.
    /// </summary>
    /// <returns>The email addresses.</returns>
    public async Task<string[]> PromptUserForEmailAddresses()
    {
        var inputInvalid = false;
        var recipients = new string[] { };

        do
        {
            var recipientsString = await _asyncAlert.Prompt(Localize("share_enteremailtitle"), Localize("share_enteremailmessage"), Localize("ok"), Localize("cancel"), string.Empty, false, true, false, false, string.Empty, null);

            inputInvalid = false;

            // Null means the user cancelled: recipients becomes null and the loop ends, because
            // inputInvalid stays false.
            if (recipientsString == null)
            {
                recipients = null;
            }
            else if (recipientsString == string.Empty)
            {
                // An empty entry shows an alert and repeats the prompt.
                await _asyncAlert.ShowSystem(Localize("noemailprovided_title"), Localize("noemailprovided_message"), Localize("ok"));
                inputInvalid = true;
            }
            else
            {
                recipients = recipientsString.Split(',');

                foreach (var recipient in recipients)
                {
                    var recipientTrimmed = recipient.Trim();
                    if (!recipientTrimmed.IsEmailAddress())
                    {
                        // A single invalid entry rejects the whole input and prompts again.
                        await _asyncAlert.ShowSystem(Localize("invalidemail_title"), Localize("invalidemail_message"), Localize("ok"));
                        inputInvalid = true;
                        break;
                    }
                }
            }
        } while (inputInvalid);

        return recipients;
    }

    private IDisposable Progress(bool showStatusBar = true, bool showOverlay = true, string textKey = "progress_loading")
    {
        try
        {
            // Any exception from resolving or showing the overlay yields Disposable.Empty, so
            // callers can still use the result in a using block, just without a loading indicator.
            var progress = Mvx.IoCProvider.Resolve<ILoadingOverlay>();
            return progress.Show(showStatusBar, showOverlay, Localize(textKey));
        }
        catch (Exception)
        {
            return Disposable.Empty;
        }
    }

    private string Localize(string textId) => _mvxLanguageBinder.GetText(textId);

    public async Task ComposeEmail(string subject, string body, params string[] to)
    {
        try
        {
            await Microsoft.Maui.ApplicationModel.Communication.Email.ComposeAsync(new Microsoft.Maui.ApplicationModel.Communication.EmailMessage(subject, body, to));
        }
        catch (Microsoft.Maui.ApplicationModel.FeatureNotSupportedException)
        {
            // Email is not supported on this device
            await _asyncAlert.ShowSystem(Localize("unsupported_title"), Localize("unsuppported_message_email"), Localize("ok"));
        }
    }

    /// <summary>
    /// Open is synchronous; the method is async only so the unsupported-feature alert can be
    /// awaited.
    /// </summary>
    public async Task Call(string phoneNumber)
    {
        try
        {
            Microsoft.Maui.ApplicationModel.Communication.PhoneDialer.Open(phoneNumber);
        }
        catch (Microsoft.Maui.ApplicationModel.FeatureNotSupportedException)
        {
            // PhoneDialer is not supported on this device
            await _asyncAlert.ShowSystem(Localize("unsupported_title"), Localize("unsupported_message_phone"), Localize("ok"));
        }
    }
}
