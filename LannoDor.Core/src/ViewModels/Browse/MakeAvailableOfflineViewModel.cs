/*
 * Shared flow for browse screens that makes items available offline and removes them again.
 * MakeAvailableOffline checks connectivity and the selection, drops items that are already offline
 * and asks DocumentDownloadService to validate the space needed. It then confirms with the user,
 * turns multi-selection off, adds the items to offline and opens the offline list, clearing back
 * to HomeViewModel. RemoveFromOffline deletes one item's download and resets its offline state
 * only when the delete succeeds. Problems are reported through system alerts, but a NoDocuments
 * validation result ends the flow silently.
 */
using System.Threading.Tasks;
using LannoDor.Core.Extensions;
using LannoDor.Core.Helpers;
using LannoDor.Core.Interfaces;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.Services;
using LannoDor.Core.Services.Entities;
using System.Linq;
using Environment = System.Environment;

namespace LannoDor.Core.ViewModels.Browse
{
    public abstract class MakeAvailableOfflineViewModel : global::ViewModels.Browse.BaseBrowseViewModel
    {
        private readonly IAsyncAlert _asyncAlert;
        private readonly DocumentDownloadService _documentDownloadService;

        public MakeAvailableOfflineViewModel(IAsyncAlert asyncAlert,
            IProjectBrowseService projectBrowseService,
            DocumentDownloadService documentDownloadService)
            : base(projectBrowseService)
        {
            _asyncAlert = asyncAlert;
            _documentDownloadService = documentDownloadService;
        }

        protected Task MakeAvailableOffline(SelectableDownloadableItemViewModel item)
        {
            // A single item is wrapped in a one-element array so both overloads share one path.
            return MakeAvailableOffline(new[] { item });
        }

        protected async Task MakeAvailableOffline(SelectableDownloadableItemViewModel[] items)
        {
            if (!IsConnected)
            {
                await _asyncAlert.ShowSystem(Localize("offline_dialog_title"), Localize("offline_dialog_error_no_connection"), Localize("ok"));
                return;
            }

            if (items.None())
            {
                await _asyncAlert.ShowSystem(Localize("offline_dialog_title"), Localize("multiselection_no_item_selected"), Localize("ok"));
                return;
            }

            // Only items that are not yet offline go on to validation and download; for example,
            // three selected items with one already offline sends two.
            var itemsToAddToOffline = items.Where(x => !x.IsOffline)
                                            .ToArray();

            if (itemsToAddToOffline.None())
            {
                //no items to add means all selected items are already offline.
                var errorMessage = items.Length > 1 ? "multiselection_items_already_offline" : "multiselection_item_already_offline";
                await _asyncAlert.ShowSystem(Localize("offline_dialog_title"), Localize(errorMessage), Localize("ok"));
                // Multi-selection mode is left after the alert, just as the successful path leaves
                // it before downloading.
                await _projectBrowseService.SetMultiSelectionActivated(false);
                return;
            }

            MakeAvailableOfflineValidation validationResult;
            // The using block disposes what Progress returns once validation finishes, even if the
            // validation call throws.
            using (Progress(textKey: "loading_calculating_required_space"))
            {
                validationResult = await _documentDownloadService.GetOfflineDocumentsWithValidation(itemsToAddToOffline, ProjectId);
            }

            //if validation fails or the user declines the download
            if (!await ShouldContinueWithOffline(validationResult))
            {
                return;
            }

            await _projectBrowseService.SetMultiSelectionActivated(false);

            using (Progress(textKey: "loading_preparing_for_download"))
            {
                // Task.Run starts the service call off the calling thread, and the call reuses the
                // tile state computed during validation.
                await Task.Run(() => _documentDownloadService.AddItemsToOffline(ProjectId, itemsToAddToOffline, validationResult.DocumentsWithTilesState, true));
            }

            //Show offline documents list
            ShowViewModelAndClearTop<OfflineItemsViewModel>(typeof(HomeViewModel), new { projectId = ProjectId });
        }

        private async Task<bool> ShouldContinueWithOffline(MakeAvailableOfflineValidation validationResult)
        {
            // NoDocuments is checked before HasNewDownload, so it stops the flow even when nothing
            // would be downloaded.
            if (validationResult.Error == OfflineValidationError.NoDocuments)
            {
                return false;
            }

            //no download is required no need to continue anything on this method
            if (!validationResult.HasNewDownload)
            {
                // With nothing new to download there is no space check or prompt, and the items
                // are still added to offline.
                return true;
            }

            // Available space arrives in bytes and download size in kilobytes, so each uses its
            // own formatting helper after a cast to long.
            var localizedAvailableSpace = FileSizeHelper.SizeSuffixFromBytes((long)validationResult.AvailableSpaceInBytes);
            var localizedDownloadSize = FileSizeHelper.SizeSuffixFromKb((long)validationResult.DownloadSizeInKb);

            if (validationResult.Error == OfflineValidationError.NotEnoughDiskSpace)
            {
                // The low-space text takes available space first and download size second. The
                // confirmation text below uses the reverse order and adds a newline as the third
                // argument.
                var notEnoughtSpace = string.Format(Localize("offline_dialog_low_space"), localizedAvailableSpace, localizedDownloadSize);
                await _asyncAlert.ShowSystem(Localize("offline_dialog_title"), notEnoughtSpace, Localize("ok"));
                return false;
            }

            var message = string.Format(Localize("offline_dialog_message"), localizedDownloadSize, localizedAvailableSpace, Environment.NewLine);
            // The yes/no answer is returned directly, and a "no" makes MakeAvailableOffline return
            // without downloading.
            return await _asyncAlert.ShowSystem(Localize("offline_dialog_title"), message, Localize("yes"), Localize("no"));
        }

        protected async Task RemoveFromOffline(SelectableDownloadableItemViewModel item)
        {
            DocumentDownloadResult result;

            using (Progress(textKey: "loading_please_wait"))
            {
                result = await _documentDownloadService.DeleteDownloadedItemIfNeeded(item.GetId(), false);
            }


            if (!result.IsSuccessful)
            {
                // The alert is not awaited, so the method returns at once and the item keeps its
                // offline flags.
                _asyncAlert.ShowSystem(Localize("error"), Localize(result.ErrorMessage), Localize("ok")).FireAndForget();
                return;
            }

            // Offline flags are cleared only after a successful delete, which keeps the item's
            // state in step with what is stored.
            item.IsOffline = false;
            item.DownloadStatus = Client.Entities.DownloadStatus.NotSet;
        }
    }
}
