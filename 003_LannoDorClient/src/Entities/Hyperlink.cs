namespace LannoDor.Client.Entities;

public class Hyperlink
{
}
