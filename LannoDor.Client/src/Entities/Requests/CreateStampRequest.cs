/*
 * Mutable class carrying only the id of the stamp to create.
 */
namespace LannoDor.Client.Entities.Requests;

public class CreateStampRequest
{
    public Guid StampId { get; set; }
}
