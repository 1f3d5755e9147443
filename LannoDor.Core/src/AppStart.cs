/*
 * Starts the app and picks its first screen. ApplicationStartup logs the version and platform,
 * initializes field encryption and then custom forms, and wires connectivity changes to a
 * messenger broadcast plus a manual sync. It initializes analytics last, then hands off to the
 * base startup. NavigateToFirstViewModel blocks on a silent sign-in and opens the home screen if
 * it succeeds, otherwise email selection.
 */
using System;
using System.Reactive.Linq;
using System.Threading.Tasks;
using MvvmCross;
using MvvmCross.Base;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using LannoDor.Client.Interfaces;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Messages;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.Services;
using LannoDor.Core.ViewModels;
using LannoDor.Logging;

namespace LannoDor.Core;

public class AppStart : MvxAppStart
{
    private readonly IAnalyticsService _analyticsService;
    private readonly ITombstoneService _tombstoneService;
    /// <summary>
    /// Both fields resolve from the container when the object is built, so these registrations must
    /// exist before AppStart is constructed.
    /// </summary>
    private readonly ILogger _logger = Mvx.IoCProvider.Resolve<ILoggerFactory>().GetLogger<AppStart>();
    private readonly IDeviceInfo _deviceInfo = Mvx.IoCProvider.Resolve<IDeviceInfo>();

    /// <summary>
    /// Assigned in ApplicationStartup and read by the connectivity handler; null until startup has
    /// run.
    /// </summary>
    private GlobalSyncService _globalSyncService;
    private IConnectivityService _connectivityService;

    public AppStart(IMvxApplication application, IMvxNavigationService navigationService, IAnalyticsService analyticsService, ITombstoneService tombstoneService)
        : base(application, navigationService)
    {
        _analyticsService = analyticsService;
        _tombstoneService = tombstoneService;
    }

    protected override Task NavigateToFirstViewModel(object hint = null)
    {
        // Check for stored tokens since we can't await (synchronous requirement)
        var tcs = new TaskCompletionSource<bool>();
        // Running the sign-in on the thread pool lets the blocking wait below complete even if the
        // calling thread is the one that would resume the awaited work.
        _ = Task.Run(async () =>
        {
            try
            {
                var result = await SignInSilent();
                tcs.SetResult(result);
            }
            catch (Exception ex)
            {
                // Any exception is mapped to false, so the completion source is always completed
                // and the wait below returns.
                _logger.Info($"Silent sign-in failed: {ex.Message}");
                tcs.SetResult(false);
            }
        });

        // Blocks until SignInSilent completes; if it throws, the result is false and email
        // selection is shown.
        var isSignedIn = tcs.Task.Result;

        if (isSignedIn)
        {
            // GetResult blocks until navigation finishes, so the completed task returned below
            // only signals after a screen is shown.
            NavigationService.Navigate<HomeViewModel, bool>(true).GetAwaiter().GetResult();
        }
        else
        {
            NavigationService.Navigate<EmailSelectionViewModel>().GetAwaiter().GetResult();
        }

        return Task.CompletedTask;
    }

    private Task<bool> SignInSilent()
    {
        // Resolved from the container on each call rather than injected.
        var authService = Mvx.IoCProvider.Resolve<AuthorizationServerService>();
        return authService.SignInSilent();
    }

    protected override async Task<object> ApplicationStartup(object hint = null)
    {
        _logger.Info($"LannoDor started with Version: {_deviceInfo.AppVersion} on Platform: {_deviceInfo.Platform} {_deviceInfo.OSVersion}");

        var encryptionService = Mvx.IoCProvider.Resolve<IFieldEncryptionService>();
        // Awaited before anything else is resolved, so later steps run only after encryption setup
        // has finished.
        await encryptionService.InitializeAsync();

        _globalSyncService = Mvx.IoCProvider.Resolve<GlobalSyncService>();
        _connectivityService = Mvx.IoCProvider.Resolve<IConnectivityService>();

        // Set only after encryption init and the two resolves succeed; if any of them throws, this
        // flag is never set.
        _tombstoneService.ServicesProperlyInitialized = true;

        await Mvx.IoCProvider.Resolve<ICustomFormsService>().Initialize();

        // The subscription handle is not kept. Each emitted value publishes a
        // ConnectivityChangedMessage, and only a true value also asks for a manual sync with
        // arguments (true, false, false).
        _connectivityService.ObserveIsConnected()
            .Do(isConnected =>
            {
                _logger.Info($"Connectivity changed, IsConnected: {isConnected}");
                Mvx.IoCProvider.Resolve<IMvxMessenger>().Publish(new ConnectivityChangedMessage(this, isConnected));
                if (isConnected)
                {
                    _globalSyncService.RequestManualSync(true, false, false);
                }
            })
            .Subscribe();


        await _analyticsService.Initialize();

#pragma warning disable H031
        return await base.ApplicationStartup(hint);
#pragma warning restore H031
    }

}
