namespace LannoDor.Client.Entities
{
    public class PhotoUpload
    {
    }
}
