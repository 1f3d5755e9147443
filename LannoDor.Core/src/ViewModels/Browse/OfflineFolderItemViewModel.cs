/*
 * Offline list entry for a folder, built through IoC so DocumentService is injected. Its size is
 * not known at creation. CalculateSizeAsync fetches every document in the folder and its
 * subfolders and sums their sizes into SizeInKb.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using MvvmCross;
using LannoDor.Client.Entities;
using LannoDor.Client.Extensions;
using LannoDor.Client.Interfaces;
using LannoDor.Core.Services;

namespace LannoDor.Core.ViewModels.Browse
{
    public class OfflineFolderItemViewModel : SelectableOfflineItemViewModel, ISearchableItem
    {
        private readonly DocumentService _documentService;

        public static OfflineFolderItemViewModel Create(Folder folder, DownloadedItem downloadedItem)
        {
            var item = Mvx.IoCProvider.IoCConstruct<OfflineFolderItemViewModel>();
            item.OfflineItem = downloadedItem;
            item.Folder = folder;
            return item;
        }

        public OfflineFolderItemViewModel(DocumentService documentService)
        {
            _documentService = documentService;
        }

        public async Task<long> CalculateSizeAsync()
        {
            var documents = await _documentService.GetFolderAndSubFolderDocuments(Folder.ProjectId, Folder.Id);
            // Sums over the fetched documents, so sizes of 100, 250 and 50 KB give 400, and an
            // empty folder gives 0.
            SizeInKb = documents.Sum(x => x.GetSizeInKb());
            // The value was just set from a non-null sum, so GetValueOrDefault returns that sum.
            return SizeInKb.GetValueOrDefault();
        }

        public Folder Folder { get; private set; }

        public override Guid GetId() => Folder.Id;
        public override string GetName() => Folder.Name;

        public override ItemType ItemType => ItemType.Folder;
        public string[] SearchableText => new[] { Folder.Name.LowerizedNoDiacritics() };
    }
}
