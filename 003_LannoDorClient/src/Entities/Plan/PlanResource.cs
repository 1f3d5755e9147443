namespace LannoDor.Client.Entities.Plan;

public class PlanResource
{
    public bool IsActive { get; set; }

    public Guid OrganizationId { get; set; }
}
