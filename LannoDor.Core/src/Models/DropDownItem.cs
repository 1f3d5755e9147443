using LannoDor.Core.Interfaces;

namespace LannoDor.Core.Models
{
    /// <summary>
    /// One entry of a dropdown list.
    /// </summary>
    public class DropDownItem : IDropdownItem
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public bool IsActive { get; set; }
        public bool Selected { get; set; }
    }
}
