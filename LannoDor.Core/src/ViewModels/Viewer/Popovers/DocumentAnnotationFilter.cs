/*
 * Two annotation hiding modes; HideAllExceptMine is value 0, the default.
 */
namespace LannoDor.Core.ViewModels.Viewer.Popovers
{
    public enum DocumentAnnotationFilter
    {
        HideAllExceptMine,
        HideAllAnnotations,
    }
}
