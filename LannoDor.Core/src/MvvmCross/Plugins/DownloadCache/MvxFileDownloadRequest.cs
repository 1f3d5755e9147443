using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using MvvmCross.Base;

namespace MvvmCross.Plugins.DownloadCache
{
    /// <summary>
    /// Downloads one url to a local file; the end is told through DownloadComplete or DownloadFailed.
    /// </summary>
    [Preserve(AllMembers = true)]
    public class MvxFileDownloadRequest
    {
        private static readonly HttpClient HttpClient = new HttpClient();

        public MvxFileDownloadRequest(string url, string downloadPath)
        {
            Url = url;
            DownloadPath = downloadPath;
        }

        public string Url { get; private set; }

        public string DownloadPath { get; private set; }

        public event EventHandler<MvxFileDownloadedEventArgs> DownloadComplete;

        public event EventHandler<MvxValueEventArgs<Exception>> DownloadFailed;

        public void Start()
        {
            _ = Task.Run(DownloadAsync);
        }

        private async Task DownloadAsync()
        {
            // The file is written under a temporary name and moved into place once whole, so a
            // reader never sees half a file.
            var tempPath = DownloadPath + ".download";
            try
            {
                var directory = Path.GetDirectoryName(DownloadPath);
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                using (var response = await HttpClient.GetAsync(Url, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
                {
                    response.EnsureSuccessStatusCode();
                    using (var file = File.Create(tempPath))
                    {
                        await response.Content.CopyToAsync(file).ConfigureAwait(false);
                    }
                }

                File.Move(tempPath, DownloadPath, true);
            }
            catch (Exception exception)
            {
                try
                {
                    File.Delete(tempPath);
                }
                catch (IOException)
                {
                }

                DownloadFailed?.Invoke(this, new MvxValueEventArgs<Exception>(exception));
                return;
            }

            DownloadComplete?.Invoke(this, new MvxFileDownloadedEventArgs(Url, DownloadPath));
        }
    }
}
