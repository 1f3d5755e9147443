using MvvmCross;
using LannoDor.Core.PlatformIntegrations;
using System.Net;

namespace LannoDor.Core.Http;

/// <summary>
/// Only observes responses; every response, including 426, is passed back to the caller unchanged.
/// </summary>
public class ForcedUpdateHandler : DelegatingHandler
{
    private readonly IUpdateService _updateService;

    /// <summary>
    /// Used to check whether an update is necessary.
    /// This is used over the IOC-injected UpdateService so that SetUpgradeRequiredReceived() is called
    /// before a new app is available
    /// </summary>
    public ForcedUpdateHandler(IUpdateService updateService)
    {
        _updateService = updateService;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var response = await base.SendAsync(request, cancellationToken)
            .ConfigureAwait(false);

        // If the server returns an upgrade required response,
        // set the update service's local upgradeRequired flag which the app will check to prevent use until updated
        if (!response.IsSuccessStatusCode && response.StatusCode == HttpStatusCode.UpgradeRequired)
        {
            // Set on every 426 response; nothing in this handler ever clears it.
            _updateService.SetUpgradeRequiredReceived();
        }
        return response;
    }
}
