/*
 * Wraps a downloaded document for the offline list, exposing its id, name, type, search text from
 * the document name passed through LowerizedNoDiacritics, and a sheet name and revision label from
 * DocumentHelper.
 */
using System;
using LannoDor.Client.Entities;
using LannoDor.Client.Extensions;
using LannoDor.Client.Interfaces;
using LannoDor.Core.Helpers;

namespace LannoDor.Core.ViewModels.Browse
{
    public class OfflineDocumentItemViewModel : SelectableOfflineItemViewModel, ISearchableItem
    {
        public static OfflineDocumentItemViewModel Create(Document doc, DownloadedItem downloadedItem)
        {
            // Built with new because no services are injected, and the size is read from the
            // document at once, while folder and favorite entries compute theirs later.
            return new OfflineDocumentItemViewModel()
            {
                OfflineItem = downloadedItem,
                Document = doc,
                SizeInKb = doc.GetSizeInKb()
            };
        }

        public override Guid GetId() => Document.Id;
        public override string GetName() => Document.Name;

        public Document Document { get; private set; }

        public override ItemType ItemType => ItemType.Document;
        public string[] SearchableText => new[] { Document.Name.LowerizedNoDiacritics() };
        public string SheetNameAndRevision => DocumentHelper.GetSheetNameAndRevision(Document);
    }
}
