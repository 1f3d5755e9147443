/*
 * States shared by Document and DownloadedItem. DownloadedItem's helpers test Downloaded, Queued,
 * Processing, Error and Ready.
 */
namespace LannoDor.Client.Entities
{
    public enum DownloadStatus
    {
        /// <summary>
        /// Value 0, so an unset status reads as None.
        /// </summary>
        None,
        NotSet,
        NotDownloaded,
        Queued,
        Processing,
        NotReady,
        Ready,
        Available,
        Downloaded,
        Completed,
        Stopped,
        Error,
        SERVER_FILE_CONTENTS_NEWEST,
    }
}
