/*
 * Marks an entity identified by a settable Guid Id.
 */
namespace LannoDor.Client.Interfaces
{
    public interface IKeyEntity
    {
        System.Guid Id { get; set; }
    }
}
