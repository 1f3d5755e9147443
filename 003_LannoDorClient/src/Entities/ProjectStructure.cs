namespace LannoDor.Client.Entities
{
    public class ProjectStructure
    {
    }
}
