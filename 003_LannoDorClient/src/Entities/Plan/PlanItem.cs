namespace LannoDor.Client.Entities.Plan;

public class PlanItem
{
    public string EndDay { get; set; }

    public bool IsActive { get; set; }

    public PlanItemType ItemType { get; set; }

    public string Name { get; set; }

    public Guid ParentItemId { get; set; }

    public Guid ProjectId { get; set; }

    public string StartDay { get; set; }
}
