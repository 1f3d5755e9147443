/*
 * Chooses where a search looks: document names, folder names and document content. All three are
 * on by default.
 */
namespace LannoDor.Core.Services.Entities
{
    public class SearchLocationSettings
    {
        public bool DocumentsName { get; set; } = true;

        public bool FoldersName { get; set; } = true;

        public bool DocumentsContent { get; set; } = true;
    }
}
