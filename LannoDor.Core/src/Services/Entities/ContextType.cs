/*
 * Browsing context kind; None is 0, so it is the default.
 */
namespace LannoDor.Core.Services.Entities
{
    public enum ContextType
    {
        None,
        Files,
        OfflineItems,
        Favorites
    }
}
