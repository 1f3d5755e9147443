using System.Threading.Tasks;

namespace MvvmCross.Plugins.DownloadCache
{
    /// <summary>
    /// Declares an asynchronous loader that reads a local image at a given size, optionally caching
    /// it.
    /// </summary>
    public interface IMvxLocalFileImageLoader<T>
    {
        Task<MvxImage<T>> Load(string localPath, bool shouldCache, int width, int height);
    }
}
