namespace LannoDor.Client.Entities.Annotations;

public class Color
{
}
