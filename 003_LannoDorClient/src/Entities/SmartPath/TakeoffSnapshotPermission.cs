using SQLite;

namespace LannoDor.Client.Entities.SmartPath;

public class TakeoffSnapshotPermission
{
    [PrimaryKey]
    public Guid Id { get; set; }

    public bool IsDeleted { get; set; }

    public bool IsDirty { get; set; }

    public Permission Permission { get; set; }

    public Guid ProjectId { get; set; }

    public Guid TakeoffSnapshotId { get; set; }

    public Guid UserId { get; set; }
}
