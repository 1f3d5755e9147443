/*
 * Navigation parameter bundle for a document preview: the current document, an observable list of
 * documents, a project role, the project time zone and a read-only flag.
 */
using LannoDor.Client.Entities;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;

namespace LannoDor.Core.Models.Navigation
{
    public class DocumentPreviewNavModel
    {
        public IDocumentViewModel CurrentDocument { get; set; }
        public ObservableList<IDocumentViewModel> Documents { get; set; }
        public ProjectRole ProjectRole { get; set; }
        public Timezone ProjectTimezone { get; set; }
        public bool IsReadOnly { get; set; }
    }
}
