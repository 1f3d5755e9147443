using System.Threading.Tasks;

namespace MvvmCross.Plugins.DownloadCache
{
    /// <summary>
    /// Declares an image cache that checks for a URL and returns its image asynchronously.
    /// </summary>
    public interface IMvxImageCache<T>
    {
        bool ContainsImage(string url);

        Task<T> RequestImage(string url);
    }
}
