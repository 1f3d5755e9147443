/*
 * Implemented by entities that belong to one project, named by ProjectId.
 */
namespace LannoDor.Client.Entities
{
    public interface IProjectRelatedEntity
    {
        System.Guid ProjectId { get; set; }
    }
}
