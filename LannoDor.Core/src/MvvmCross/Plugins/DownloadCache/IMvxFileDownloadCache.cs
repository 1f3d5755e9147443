/*
 * Declares a callback-based cache that resolves an HTTP source to a local file path, and clears
 * one entry or all entries.
 */
using System;

namespace MvvmCross.Plugins.DownloadCache
{
    
    public interface IMvxFileDownloadCache
    {
        void RequestLocalFilePath(string httpSource, Action<string> success, Action<Exception> error);

        void ClearAll();

        void Clear(string httpSource);
    }
}
