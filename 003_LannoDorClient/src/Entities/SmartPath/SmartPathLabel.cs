using SQLite;

namespace LannoDor.Client.Entities.SmartPath;

public class SmartPathLabel
{
    [PrimaryKey]
    public Guid Id { get; set; }

    public bool IsDeleted { get; set; }

    public Guid LabelGroupId { get; set; }

    public string LabelGroupName { get; set; }

    public int LabelGroupType { get; set; }

    public Guid LabelId { get; set; }

    public Guid ProjectId { get; set; }
}
