namespace LannoDor.Client.Entities.Stats
{
    public class SessionDTO
    {
    }
}
