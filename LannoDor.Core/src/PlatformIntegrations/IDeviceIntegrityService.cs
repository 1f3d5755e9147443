namespace LannoDor.Core.PlatformIntegrations
{
    /// <summary>
    /// Advisory check only; callers must not treat a false result as proof of integrity.
    /// </summary>
    public interface IDeviceIntegrityService
    {
        /// <summary>
        /// Returns TRUE if the device appears to be compromised (rooted/jailbroken),
        /// FALSE otherwise. Implementations should return FALSE when the
        /// platform offers no real check — this method is advisory, not a
        /// guarantee, so a false positive would block legitimate users.
        /// </summary>
        bool IsDeviceCompromised();
    }
}
