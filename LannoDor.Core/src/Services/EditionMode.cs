/*
 * Editor modes: plain Edition (value 0, the default), several layer or measure-group change modes,
 * and MultipleSelection.
 */
namespace LannoDor.Core.Services
{
    public enum EditionMode
    {
        Edition,
        ChangingAnnotationLayer,
        ChangingAnnotationLayerForCount,
        ChangingAnnotationLayerForMeasureGroup,
        ChangingAnnotationPublicLayer,
        ChangingMeasureGroup,
        MultipleSelection,
    }
}
