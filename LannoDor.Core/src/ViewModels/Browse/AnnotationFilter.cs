/*
 * Annotation filter choices by ownership or sharing, plus DidNotAnnotate.
 */
namespace LannoDor.Core.ViewModels.Browse
{
    public enum AnnotationFilter
    {
        MyAnnotations,
        SharedAnnotations,
        PublicAnnotations,
        DidNotAnnotate
    }
}
