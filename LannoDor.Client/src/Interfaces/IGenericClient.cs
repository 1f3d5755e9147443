namespace LannoDor.Client.Interfaces
{
    public interface IGenericClient
    {
        /// <summary>
        /// Copies the body found at an absolute address (e.g. a storage file with its access token)
        /// into the stream; throws when it cannot be had.
        /// </summary>
        Task DownloadToStream(Uri uri, Stream stream);
    }
}
