namespace LannoDor.Core.Models
{
    /// <summary>
    /// One open-source package of the licences list (osslicenses.json): its name and where its
    /// licence is read.
    /// </summary>
    public class LicenseItemModel
    {
        public string Name { get; set; }

        public string LicenseUrl { get; set; }
    }
}
