namespace LannoDor.Core.ViewModels
{
    /// <summary>
    /// A plain menu row: a name and what tapping it does (null when it does nothing).
    /// </summary>
    public class MenuItem
    {
        public string Name { get; set; }

        public Action Action { get; set; }
    }
}
