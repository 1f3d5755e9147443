namespace LannoDor.Client.Entities.Shared;

public class File
{
}
