namespace LannoDor.Client.Entities
{
    public class UserProject
    {
    }
}
