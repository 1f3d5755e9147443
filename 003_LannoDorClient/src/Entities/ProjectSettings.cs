namespace LannoDor.Client.Entities
{
    public class ProjectSettings
    {
    }
}
