namespace LannoDor.Client.Entities.Annotations;

public class Size
{
}
