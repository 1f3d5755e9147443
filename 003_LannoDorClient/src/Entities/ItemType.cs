namespace LannoDor.Client.Entities
{
    public enum ItemType
    {
        None,
        Folder,
        Document,
        Favorite,
        FOLDER = Folder,
        DOCUMENT = Document,
    }
}
