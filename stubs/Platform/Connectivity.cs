// Stands for the platform's Microsoft.Maui.Networking.IConnectivity (MAUI's static Connectivity
// does not work on plain net10.0): a network, Ethernet, that can be switched off and on.
using Microsoft.Maui.Networking;

namespace LannoDor.Platform;

public class Connectivity : IConnectivity
{
    private bool _isOnline = true;

    public event EventHandler<ConnectivityChangedEventArgs>? ConnectivityChanged;

    /// <summary>Switches the network; a change raises ConnectivityChanged.</summary>
    public bool IsOnline
    {
        get => _isOnline;
        set
        {
            if (_isOnline == value) return;
            _isOnline = value;
            ConnectivityChanged?.Invoke(this, new ConnectivityChangedEventArgs(NetworkAccess, ConnectionProfiles));
        }
    }

    public IEnumerable<ConnectionProfile> ConnectionProfiles => _isOnline ? new[] { ConnectionProfile.Ethernet } : Array.Empty<ConnectionProfile>();

    public NetworkAccess NetworkAccess => _isOnline ? NetworkAccess.Internet : NetworkAccess.None;
}
