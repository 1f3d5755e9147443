namespace LannoDor.Client.Entities.Plan;

public class PlanItemResource
{
    public bool IsActive { get; set; }

    public Guid ProjectId { get; set; }
}
