namespace LannoDor.Client.Entities
{
    public class ProjectSearchSetting
    {
    }
}
