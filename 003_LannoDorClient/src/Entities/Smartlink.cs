namespace LannoDor.Client.Entities;

public class Smartlink
{
}
