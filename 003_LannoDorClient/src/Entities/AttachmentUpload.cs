namespace LannoDor.Client.Entities
{
    public class AttachmentUpload
    {
    }
}
