/*
 * Carries the result of checking documents before an offline download: tile state per document, an
 * error, a not-ready count, whether something new downloads and two size figures.
 */
namespace LannoDor.Core.Services.Entities
{
    public class MakeAvailableOfflineValidation
    {
        public DocumentWithTilesState[] DocumentsWithTilesState { get; set; }

        public OfflineValidationError Error { get; set; }

        public int DocumentNotReadyCount { get; set; }

        public bool HasNewDownload { get; set; }

        public ulong DownloadSizeInKb { get; set; }

        public ulong AvailableSpaceInBytes { get; set; }
    }
}
