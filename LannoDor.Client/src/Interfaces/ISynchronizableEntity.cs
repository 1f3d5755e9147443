/*
 * Gives an entity a readable and writable IsDirty flag for synchronization.
 */
namespace LannoDor.Client.Interfaces
{
    public interface ISynchronizableEntity
    {
        bool IsDirty { get; set; }
    }
}
