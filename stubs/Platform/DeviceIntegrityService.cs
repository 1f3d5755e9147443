// Stands for the platform's IDeviceIntegrityService: a desktop offers no root/jailbreak check, so
// it answers false as the interface asks.
using LannoDor.Core.PlatformIntegrations;

namespace LannoDor.Platform;

public class DeviceIntegrityService : IDeviceIntegrityService
{
    public bool IsDeviceCompromised() => false;
}
