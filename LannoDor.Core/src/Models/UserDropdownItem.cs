namespace LannoDor.Core.Models
{
    /// <summary>
    /// A dropdown entry for a project user, shown with the user's initials.
    /// </summary>
    public class UserDropdownItem : DropDownItem
    {
        public bool IsCurrentUser { get; set; }
        public string Acronym { get; set; }
    }
}
