namespace LannoDor.Client.Entities
{
    public class ProjectSync
    {
    }
}
