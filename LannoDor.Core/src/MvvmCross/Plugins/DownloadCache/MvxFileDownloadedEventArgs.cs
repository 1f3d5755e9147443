/*
 * Event data naming a download's source url and the local path where it was saved.
 */
using System;

namespace MvvmCross.Plugins.DownloadCache
{
    [Preserve(AllMembers = true)]
    public class MvxFileDownloadedEventArgs : EventArgs
    {
        public MvxFileDownloadedEventArgs(string url, string downloadPath)
        {
            DownloadPath = downloadPath;
            Url = url;
        }

        public string Url { get; private set; }

        public string DownloadPath { get; private set; }
    }
}
