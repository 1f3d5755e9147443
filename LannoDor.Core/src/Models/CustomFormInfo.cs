using LannoDor.Client.Interfaces;

namespace LannoDor.Core.Models
{
    /// <summary>
    /// A custom form as the form list shows it; its id is kept as an invariant-culture string.
    /// The list filter searches its name and description.
    /// </summary>
    public class CustomFormInfo : ISearchableItem
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public string[] SearchableText => new[] { Name, Description };
    }
}
