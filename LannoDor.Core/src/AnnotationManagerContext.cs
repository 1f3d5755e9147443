/// <summary>
/// Groups an id, main and edition containers of type T, a scale, an animation flag, and an initial
/// document scale that starts as NaN.
/// </summary>
public class AnnotationManagerContext<T> where T : class
{
    public string Id { get; set; }

    public T MainContainer { get; set; }

    public T EditionContainer { get; set; }

    public float Scale { get; set; }

    public bool IsAnimated { get; set; }

    public float InitialDocumentScale { get; set; } = float.NaN;
}
