namespace LannoDor.Client.Entities;

/// <summary>
/// The photo annotations of a project, with their layers, changed since a row version; RowVersion
/// and RequestDate are where the next sync starts.
/// </summary>
public class PhotoAnnotationsStructure
{
    public Layer[] Layers { get; set; }

    public Annotation[] Annotations { get; set; }

    public byte[] RowVersion { get; set; }

    public DateTimeOffset? RequestDate { get; set; }
}
