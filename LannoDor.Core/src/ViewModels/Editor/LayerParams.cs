/*
 * Holds four Guid identifiers and one boolean flag, all freely settable, for passing layer
 * settings.
 */
namespace LannoDor.Core.ViewModels.Editor;

public class LayerParams
{
    public Guid Id { get; set; }
    public Guid ProjectId { get; set; }
    public Guid OwnerId { get; set; }
    public Guid DocumentId { get; set; }
    public bool IsSmartPathLayer { get; set; }
}
