namespace LannoDor.Client.Entities.Annotations;

/// <summary>
/// What a shape annotation keeps in its Data column (as JSON).
/// </summary>
public class AnnotationInfo
{
    public bool IsFilled { get; set; }
}
