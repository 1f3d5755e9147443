/*
 * Mutable class carrying only the id of the stamp to export.
 */
namespace LannoDor.Client.Entities.Requests;

public class ExportStampRequest
{
    public Guid StampId { get; set; }
}
