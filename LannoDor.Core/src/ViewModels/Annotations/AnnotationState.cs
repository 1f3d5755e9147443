/*
 * Annotation lifecycle state; Unselected is 0 and so the default.
 */
namespace LannoDor.Core.ViewModels.Annotations
{
    public enum AnnotationState
    {
        Unselected,
        Initialized,
        BeingDrawn,
        BeingEdited,
        Selected
    }
}
