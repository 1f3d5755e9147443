/*
 * Marks an entity tied to one takeoff snapshot by id.
 */
namespace LannoDor.Client.Interfaces
{
    public interface ITakeoffSnapshotEntity
    {
        System.Guid TakeoffSnapshotId { get; set; }
    }
}
