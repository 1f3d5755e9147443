using System;
using System.Threading.Tasks;

namespace LannoDor.Core.PlatformIntegrations
{
    /// <summary>
    /// Platform file access; SelectFiles allows several files unless multiselect is false.
    /// </summary>
    public interface IFileManager
    {
        Task<LannoDor.Core.Services.Entities.SelectFileResult[]> SelectFiles(string filter = null, bool multiselect = true);

        bool FileExists(string path);

        void SaveFile(string path, byte[] data);

        /// <summary>
        /// Asynchronous unlike SaveFile, so callers must await it before using the destination.
        /// </summary>
        Task CopyFile(string source, string destination);

        /// <summary>
        /// The bool tells whether a deletion happened.
        /// </summary>
        bool DeleteFile(string path);

        /// <summary>
        /// The caller writes the file content into the stream the platform supplies.
        /// </summary>
        Task DownloadFileTo(string filename, Func<System.IO.Stream, Task> contentProvider);

        /// <summary>
        /// Opens a system action sheet ("Open With", ...) targeted at the
        /// app-owned <paramref name="path"/>. The returned handle can be
        /// disposed to dismiss the picker and revoke any OS reference to
        /// the file (on Android, on iOS the revoke is a no-op since there
        /// is nothing to close).
        ///
        /// The platform implementation is responsible for copying the file
        /// into whatever location the target app can read from before its
        /// own OS-brokered open picker launches.
        /// </summary>
        System.IDisposable OpenWith(string path, object originatingView = null);
    }
}
