/*
 * Implemented by entities that belong to one document, named by DocumentId.
 */
namespace LannoDor.Client.Entities
{
    public interface IDocumentRelatedEntity
    {
        System.Guid DocumentId { get; set; }
    }
}
