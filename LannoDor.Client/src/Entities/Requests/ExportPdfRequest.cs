namespace LannoDor.Client.Entities.Requests;

using Client.Entities;

public class ExportPdfRequest
{
    /// <summary>
    /// Page may be left null, and the id lists also start null unless set.
    /// </summary>
    public int? Page { get; set; }

    public IList<Guid> LayerIds { get; set; }

    public IList<Guid> IssueAnnotationIds { get; set; }

    public string MimeType { get; set; }

    /// <summary>
    /// Gets or sets the ids of the issue workflow pins that are to be shown on the exported document.
    /// </summary>
    public IList<Guid> WorkflowPinIds { get; set; }
}
