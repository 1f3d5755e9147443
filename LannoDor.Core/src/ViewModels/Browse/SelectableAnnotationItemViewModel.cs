/*
 * Selectable list row that pairs a display name with an annotation filter.
 */
namespace LannoDor.Core.ViewModels.Browse
{
    public class SelectableAnnotationItemViewModel : SelectableItemViewModel
    {
        public string Name { get; set; }
        public AnnotationFilter Filter { get; set; }
    }
}
