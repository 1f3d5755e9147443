/*
 * Device form factor read from IDeviceInfo.FormFactor; Phone is value 0.
 */
namespace LannoDor.Core.Services
{
    public enum FormFactor
    {
        Phone,
        Tablet,
        Desktop,
        Watch
    }
}
