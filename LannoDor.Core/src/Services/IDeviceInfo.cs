/*
 * Platform device contract that joins device facts (tile size, handle scale, platform, versions,
 * form factor, store) with platform actions. The actions include per-user database backup and
 * restore, opening URLs, mail, saving, printing, clipboard copy and closing the app. View-related
 * parameters are typed object and default to null where optional.
 */
using System;
using System.Threading.Tasks;
using LannoDor.Client.Entities;
using LannoDor.Core.Services.Entities;
using LannoDor.Core.Services.IssueSyncQueue;
using LannoDor.Database.Entities;
using SQLite;

namespace LannoDor.Core.Services
{
    public interface IDeviceInfo
    {
        double TileSize { get; }
        float AnnotationHandleScale { get; }
        string Platform { get; }
        string ApplicationName { get; }
        string AppVersion { get; }
        string OSVersion { get; }
        string GetTileScale();
        void BackupDB(Guid userId);
        void RestoreDB(Guid userId);
        void OpenUrl(string url);
        IDisposable PreventIdling();

        /// <summary>
        /// Only recipients and subject are required; the attachment comes as bytes or as a path,
        /// and fileType defaults to Png.
        /// </summary>
        Task<bool> ComposeMail(string[] recipients,
                               string subject,
                               string body = "",
                               bool isHtml = false,
                               byte[] attachmentData = null,
                               string attachmentPath = "",
                               string attachmentMimeType = "",
                               string fileName = "",
                               FileType fileType = FileType.Png);

        /// <summary>
        /// The three SaveFileAs overloads take the content as a path, a byte array or a Uri; only
        /// the path overload is synchronous.
        /// </summary>
        void SaveFileAs(string filePath, string fileName, FileType fileType, object originatingView = null);

        Task SaveFileAs(byte[] data, string fileName, FileType fileType, object originatingView = null);

        Task SaveFileAs(Uri uri, string fileName, FileType fileType, object originatingView = null);

        Task<bool> IsMailClientConfigured(bool withAttachmentSupport);

        byte[] ImagePathToByteArray(string imagePath);

        byte[] FilePathToByteArray(string filePath);

        void LaunchPrintFile(string file);

        void LaunchPrintImage(string file);

        void LaunchPrintFullSheet(Guid documentId, string url, string mimeType);

        void OpenLastFullsheetPrint(Guid documentId, string mimeType);

        /// <summary>
        /// Takes and returns object, so callers cast to the platform element type and to the
        /// expected data context type.
        /// </summary>
        Object GetDataContextFromFrameworkElement(Object element);

        bool IsPrintPDFSupported();

        /// <summary>
        /// multiselect defaults to false here, while IFileManager.SelectFiles defaults it to true.
        /// </summary>
        Task<OpenFileResult[]> OpenFile(string filter = null, bool multiselect = false);

        FormFactor FormFactor { get; }

        Store Store { get; }

        FTSVersion FTSVersion { get; }

        void CopyToClipboard(string text);

        void CloseApplication();
    }
}
