namespace LannoDor.Client.Entities.Annotations;

/// <summary>Visual style for annotation shapes and strokes.</summary>
public enum LineStyle
{
    /// <summary>
    /// Solid is 0, so an unset or zero-initialized style reads as Solid.
    /// </summary>
    Solid,
    Dashed,
    Dotted,
}
