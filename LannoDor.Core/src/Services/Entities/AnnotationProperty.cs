/*
 * Names an annotation style property, from Color through LineStyle.
 */
namespace LannoDor.Core.Services.Entities
{
    public enum AnnotationProperty
    {
        Color,
        Fill,
        Closed,
        Text,
        MeasureGroup,
        Size,
        LineStyle
    }
}
