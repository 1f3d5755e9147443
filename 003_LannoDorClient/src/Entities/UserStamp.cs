namespace LannoDor.Client.Entities;

public class UserStamp
{
}
