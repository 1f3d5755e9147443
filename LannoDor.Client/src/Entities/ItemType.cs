/*
 * Kinds of item; FOLDER and DOCUMENT are upper-case aliases of Folder and Document.
 */
namespace LannoDor.Client.Entities
{
    public enum ItemType
    {
        None,
        Folder,
        Document,
        Favorite,
        Revision,
        CompletePackage,
        FOLDER = Folder,
        DOCUMENT = Document,
    }
}
