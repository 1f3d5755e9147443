/*
 * Works out from MAUI connectivity whether the device counts as online, and recomputes this on
 * every ConnectivityChanged event. It needs Internet or ConstrainedInternet access, plus a Wi-Fi,
 * Bluetooth or Ethernet profile, or a cellular profile when UseCellData allows it.
 */
using Microsoft.Maui.Networking;
using LannoDor.Core.Interfaces;

namespace LannoDor.Core.Services;

public class CrossConnectivityService : BaseConnectivityService
{
    public CrossConnectivityService(IConnectivity connectivity, IFeatureService featureService) : base(connectivity, featureService)
    {
        Connectivity.ConnectivityChanged += (sender, e) =>
        {
            InitIsConnected();
        };
    }

    protected override void InitIsConnected()
    {
        // For example, a cellular-only connection with UseCellData false yields false even when
        // internet access is reported.
        IsConnected = (Connectivity.NetworkAccess == NetworkAccess.Internet || Connectivity.NetworkAccess == NetworkAccess.ConstrainedInternet) &&
                      ((IsConnection(ConnectionProfile.WiFi) ||
                        IsConnection(ConnectionProfile.Bluetooth) ||
                        IsConnection(ConnectionProfile.Ethernet)) ||
                       (IsConnection(ConnectionProfile.Cellular) && UseCellData));
    }

    bool IsConnection(ConnectionProfile profile) => Connectivity.ConnectionProfiles.Contains(profile);
}
