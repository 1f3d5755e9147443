/*
 * Decides whether an annotation type is visible, given the count and measure mode flags.
 */
using LannoDor.Client.Entities.Annotations;

namespace LannoDor.Core.Extensions
{
    public static class AnnotationTypeExtensions
    {
        public static bool IsShownInMode(this AnnotationType type, bool isCountMode, bool isMeasureMode)
        {
            // Count mode takes precedence, so only Count shows, whatever isMeasureMode says.
            if (isCountMode)
            {
                return type == AnnotationType.Count;
            }

            // Measure mode hides Count and Deviation, and with neither flag set every type shows.
            return !(isMeasureMode && (type == AnnotationType.Count || type == AnnotationType.Deviation));
        }
    }
}
