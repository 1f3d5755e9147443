namespace LannoDor.Client.Entities;

public class AnnotatedDocumentInfo
{
}
