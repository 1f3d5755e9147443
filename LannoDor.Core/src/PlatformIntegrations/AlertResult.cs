/*
 * Button result returned by IAsyncAlert.ShowYesNoOrCancel; Ok is value 0.
 */
namespace LannoDor.Core.PlatformIntegrations
{
    public enum AlertResult
    {
        Ok,
        Yes,
        No,
        Cancel
    }
}
