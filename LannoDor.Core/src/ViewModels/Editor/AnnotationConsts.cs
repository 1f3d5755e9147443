/*
 * Shared handle drawing constants: thickness 3 and opacity 0.8.
 */
namespace LannoDor.Core.ViewModels.Editor
{
    public static class AnnotationConsts
    {
        public const float HandleThickness = 3f;
        public const float HandleOpacity = 0.8f;
    }
}
