/*
 * Builds storage URLs and file names for a document's files. Every location is the storage base
 * URI plus content-{ProjectId}/{Id}/, and file names are added to it by Uri resolution. The
 * StorageInfo overloads then resolve the Sas string against that file URI, while the Uri-only
 * overloads return the bare file URL. It also picks a per-page size and tells whether the viewer
 * supports the file.
 */
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.Annotations;
using LannoDor.Core.Services.Entities;
using System;

namespace LannoDor.Core.Extensions
{
    public static class DocumentExtensions
    {
        public static Uri GetDocumentLocationUri(this Document document, Uri storageUri)
        {
            // The trailing slashes matter: relative Uri resolution replaces the last path segment
            // after the final slash, so without them the project or document segment would be lost
            // when the next part is added. The same holds for storageUri, whose last segment
            // survives only if it ends with a slash.
            var projectUri = new Uri(storageUri, $"content-{document.ProjectId}/");
            var documentUri = new Uri(projectUri, $"{document.Id}/");
            return documentUri;
        }

        private static string GetDocumentFileUrl(this Document document, StorageInfo storageInfo, string fileName)
        {
            var documentUri = GetDocumentLocationUri(document, storageInfo.Uri);
            if (documentUri == null)
            {
                return string.Empty;
            }
            var documentFileUri = new Uri(documentUri, fileName);
            // When Sas is a query string starting with '?', resolving it keeps the file path and
            // sets the query, giving for example .../{Id}/original.pdf?{sas}.
            var completedUri = new Uri(documentFileUri, storageInfo.Sas);

            return completedUri.OriginalString;
        }

        public static string GetOriginalStorageFileUrl(this Document document, StorageInfo storageInfo)
        {
            // FileExtension carries its leading dot (IsViewerSupported compares it with ".pdf"),
            // so ".pdf" gives "original.pdf".
            var originalFileName = $"original{document.FileExtension}";
            return document.GetDocumentFileUrl(storageInfo, originalFileName);
        }

        public static string GetTilesAndThumbnailsFile(this Document document, StorageInfo storageInfo, string scale)
        {
            var fileName = GetTilesAndThumbnailsArchiveName(document.Id, scale);
            return document.GetDocumentFileUrl(storageInfo, fileName);
        }

        public static string GetTilesAndThumbnailsArchiveName(this Guid documentId, string scale)
        {
            return $"{documentId}_{scale}.zip";
        }

        public static Size GetDocumentSizeForPage(this Document document, int page)
        {
            // Uses the document's overall Width and Height when PageSizes has no entry for the
            // page. In both cases it writes the chosen size back onto the document, truncated to
            // int, so a later call for another missing page gets the last page's size.
            float width = document.Width;
            float height = document.Height;
            if (document.PageSizes.ContainsKey(page))
            {
                var size = document.PageSizes[page];
                height = size.Height;
                width = size.Width;
            }
            document.Height = (int)height;
            document.Width = (int)width;
            return new Size(width, height);
        }

        public static string GetDocumentThumbnailUrl(this Document document, Uri storageUri, int page, int size)
        {
            var fileName = GetDocumentThumbnailFileName(document, page, size);
            return GetDocumentPreProcessedDataUrl(document, storageUri, fileName);
        }

        public static string GetDocumentSheetTextUrl(this Document document, Uri storageUri)
        {
            return GetDocumentPreProcessedDataUrl(document, storageUri, GetDocumentSheetTextFileName(document));
        }

        public static string GetDocumentHyperlinkUrl(this Document document, Uri storageUri)
        {
            return GetDocumentPreProcessedDataUrl(document, storageUri, GetDocumentHyperlinkFileName(document));
        }

        private static string GetDocumentPreProcessedDataUrl(this Document document, Uri storageUri, string fileName)
        {
            var documentUri = GetDocumentLocationUri(document, storageUri);
            if (documentUri == null)
            {
                return string.Empty;
            }

            var documentFileUri = new Uri(documentUri, fileName);
            return documentFileUri.OriginalString;
        }

        public static string GetDocumentThumbnailUrl(this Document document, int page, int size, StorageInfo storageInfo)
        {
            // Builds the unsigned thumbnail URL first, then adds the Sas through the private Uri
            // overload.
            var thumbailUrl = GetDocumentThumbnailUrl(document, storageInfo.Uri, page, size);
            if (string.IsNullOrEmpty(thumbailUrl))
            {
                return string.Empty;
            }
            var thumbnailUri = new Uri(thumbailUrl);
            return GetDocumentPreProcessedDataUrl(thumbnailUri, storageInfo.Sas);
        }

        public static string GetDocumentSheetTextUrl(this Document document, StorageInfo storageInfo)
        {
            var url = new Uri(document.GetDocumentSheetTextUrl(storageInfo.Uri));
            return GetDocumentPreProcessedDataUrl(url, storageInfo.Sas);
        }

        public static string GetDocumentHyperlinkUrl(this Document document, StorageInfo storageInfo)
        {
            var url = new Uri(document.GetDocumentHyperlinkUrl(storageInfo.Uri));
            return GetDocumentPreProcessedDataUrl(url, storageInfo.Sas);
        }

        private static string GetDocumentPreProcessedDataUrl(Uri url, string sas)
        {
            var completedUri = new Uri(url, sas);
            return completedUri.OriginalString;
        }

        public static string GetDocumentThumbnailFileName(this Document document, int page, int size)
        {
            // The page is zero-padded to three digits, and a size of 0 adds no size suffix. Page 7
            // with size 256 gives page_007_thumbnail_256.png, and page 7 with size 0 gives
            // page_007_thumbnail.png.
            var thumailName = $"page_{page:000}_thumbnail";
            if (size != 0)
            {
                thumailName += $"_{size}";
            }
            return $"{thumailName}.png";
        }

        public static string GetDocumentSheetTextFileName(this Document document)
        {
            var originalFileName = $"{document.Id}_sheettext.bin";
            return originalFileName;
        }

        public static string GetDocumentHyperlinkFileName(this Document document)
        {
            var originalFileName = $"{document.Id}_hyperlinks.bin";
            return originalFileName;
        }

        /// <summary>
        /// Compares the lowercased extension with ".pdf"; a null extension counts as supported
        /// because of the ?? true fallback.
        /// </summary>
        public static bool IsViewerSupported(this Document document) =>
            document.FileExtension?.ToLower().Equals(".pdf") ?? true;
    }
}
