/*
 * Side an accessory sits on: Left (value 0) or Right.
 */
namespace LannoDor.Core.ViewModels.Editor
{
    public enum AccessoryOrientation
    {
        Left,
        Right
    }
}
