namespace MvvmCross.Plugins.DownloadCache
{
    /// <summary>
    /// An image loaded by a platform image loader.
    /// </summary>
    public class MvxImage<T>
    {
        public MvxImage(T rawImage)
        {
            RawImage = rawImage;
        }

        public T RawImage { get; }
    }
}
