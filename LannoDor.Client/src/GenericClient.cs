/*
 * Copies a downloaded body into a caller's stream. The stream stays open, and a failure status
 * throws.
 */
using LannoDor.Client.Interfaces;

namespace LannoDor.Client
{
    public class GenericClient : IGenericClient
    {
        private readonly HttpClient _httpClient;

        public GenericClient(HttpClient httpClient)
        {
            _httpClient = httpClient;
        }

        public async Task DownloadToStream(Uri uri, Stream stream)
        {
            // ResponseHeadersRead returns once the headers arrive, so the body is copied as it
            // streams in, not buffered whole.
            using var response = await _httpClient.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead);
            // On a non-success status this throws before anything is written.
            response.EnsureSuccessStatusCode();
            await response.Content.CopyToAsync(stream);
        }
    }
}
