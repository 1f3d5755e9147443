/*
 * Context color category; Neutral is 0, the default value.
 */
namespace LannoDor.Core.ViewModels.Browse
{
    public enum ContextColorType
    {
        Neutral,
        Destructive,
        Favorite
    }
}
