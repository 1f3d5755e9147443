using SQLite;

namespace LannoDor.Client.Entities.SmartPath;

public class TakeoffSnapshot
{
    public SmartPathAnnotation[] Annotations { get; set; }

    public SmartPathGeometry[] Geometries { get; set; }

    [PrimaryKey]
    public Guid Id { get; set; }

    public bool IsDeleted { get; set; }

    public bool IsDirty { get; set; }

    public bool IsVisible { get; set; }

    public string Name { get; set; }

    public PermissionType PermissionType { get; set; }

    public string Permissions { get; set; }

    public Guid ProjectId { get; set; }
}
