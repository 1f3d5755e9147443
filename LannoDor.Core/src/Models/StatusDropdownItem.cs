using LannoDor.Core.Interfaces;

namespace LannoDor.Core.Models
{
    /// <summary>
    /// A dropdown entry for a status or priority, drawn in its colours.
    /// </summary>
    public class StatusDropdownItem : DropDownItem, IStatusDropdownItem
    {
        public string? Color { get; set; }
        public string? BorderColor { get; set; }
    }
}
