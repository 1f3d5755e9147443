namespace LannoDor.Client.Entities;

public class Photo
{
}
