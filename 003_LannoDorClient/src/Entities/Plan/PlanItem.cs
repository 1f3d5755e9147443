namespace LannoDor.Client.Entities.Plan;

public class PlanItem
{
}
