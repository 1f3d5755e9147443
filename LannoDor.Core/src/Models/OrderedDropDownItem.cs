namespace LannoDor.Core.Models
{
    /// <summary>
    /// A dropdown entry that keeps the position its source gives it.
    /// </summary>
    public class OrderedDropDownItem : DropDownItem
    {
        public int Order { get; set; }
    }
}
