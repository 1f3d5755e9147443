/*
 * Selectable list row that only carries a tag name.
 */
namespace LannoDor.Core.ViewModels.Browse
{
    public class SelectableTagItemViewModel : SelectableItemViewModel
    {
        public string TagName { get; set; }
    }
}
