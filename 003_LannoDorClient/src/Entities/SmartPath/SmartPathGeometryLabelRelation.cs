namespace LannoDor.Client.Entities.SmartPath;

public class SmartPathGeometryLabelRelation
{
    public Guid GeometryId { get; set; }

    public bool IsDeleted { get; set; }

    public Guid LabelId { get; set; }

    public Guid ProjectId { get; set; }
}
