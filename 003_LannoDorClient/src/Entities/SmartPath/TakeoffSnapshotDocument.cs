namespace LannoDor.Client.Entities.SmartPath;

public class TakeoffSnapshotDocument
{
    public Guid DocumentId { get; set; }

    public string Height { get; set; }

    public Guid ProjectId { get; set; }

    public Guid TakeoffSnapshotId { get; set; }

    public Guid ViewportId { get; set; }

    public string Width { get; set; }

    public string XRes { get; set; }

    public string YRes { get; set; }
}
