namespace LannoDor.Client.Entities.Annotations;

public class TextInfo
{
}
