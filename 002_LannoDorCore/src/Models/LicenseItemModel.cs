namespace LannoDor.Core.Models
{
    /// <summary>
    /// One open-source licence as read from osslicenses.json: the component's name and the link
    /// to its licence text.
    /// </summary>
    public class LicenseItemModel
    {
        public string Name { get; set; }

        public string LicenseUrl { get; set; }
    }
}
