namespace LannoDor.Client.Entities
{
    public class ProjectUser
    {
    }
}
