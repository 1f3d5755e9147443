/*
 * Streams a chat reply from a POST to "chat" as an observable, and nothing is sent until someone
 * subscribes. The JSON body carries the prompt, message id and session data, and non-empty thread
 * and storage ids go as request headers. The subscriber first receives one headers event with the
 * ids from the response, falling back to the ids sent. It then receives a delta event for each
 * "data: " line whose JSON has a delta, and finally completion.
 */
using Newtonsoft.Json;
using LannoDor.Client.Entities;
using LannoDor.Client.Interfaces;
using LannoDor.Logging;
using System;
using System.IO;
using System.Net.Http;
using System.Reactive.Linq;
using System.Text;
using System.Threading;

namespace LannoDor.Client
{
    public class AgentServiceClient : IAgentServiceClient
    {
        private readonly ILogger _logger = MvvmCross.Mvx.IoCProvider?.Resolve<ILoggerFactory>()?.GetLogger<AgentServiceClient>();
        private readonly HttpClient _httpClient;

        public AgentServiceClient(HttpClient httpClient)
        {
            _httpClient = httpClient;
        }

        public IObservable<ChatStreamEvent> SendMessage(string prompt, string messageId, string sessionDataJson, string threadId, string storageId, CancellationToken cancellationToken)
        {
            return Observable.Create<ChatStreamEvent>(async (observer, ct) =>
            {
                // Linking the subscription's token with the caller's token lets either disposal of
                // the subscription or caller cancellation abort both the send and the read loop.
                using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, cancellationToken);

                var request = new HttpRequestMessage(HttpMethod.Post, "chat")
                {
                    Content = new StringContent(JsonConvert.SerializeObject(new ChatRequest
                    {
                        Prompt = prompt,
                        MessageId = messageId,
                        SessionData = sessionDataJson
                    }), Encoding.UTF8, "application/json")
                };

                if (!string.IsNullOrEmpty(threadId))
                {
                    request.Headers.Add("X-ChatThreadId", threadId);
                }

                if (!string.IsNullOrEmpty(storageId))
                {
                    request.Headers.Add("X-ChatStorageId", storageId);
                }

                // ResponseHeadersRead returns once headers arrive, so the body can be consumed as
                // it streams rather than buffered whole. A non-success status throws here, and
                // Observable.Create delivers that to the subscriber as OnError.
                var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, linkedCts.Token);
                response.EnsureSuccessStatusCode();

                // When the response omits a header, the id that was sent is kept, so the headers
                // event does not drop a known id.
                string newThreadId = response.Headers.TryGetValues("X-ChatThreadId", out var tIds) ? System.Linq.Enumerable.FirstOrDefault(tIds) : threadId;
                string newStorageId = response.Headers.TryGetValues("X-ChatStorageId", out var sIds) ? System.Linq.Enumerable.FirstOrDefault(sIds) : storageId;

                observer.OnNext(new ChatSessionHeadersEvent(newThreadId, newStorageId));

                using var stream = await response.Content.ReadAsStreamAsync(linkedCts.Token);
                using var reader = new StreamReader(stream);
                // Stops on cancellation or end of stream. Lines without the "data: " prefix, such
                // as blank event separators, are ignored.
                while (!linkedCts.Token.IsCancellationRequested && !reader.EndOfStream)
                {
                    var line = await reader.ReadLineAsync();
                    if (line != null && line.StartsWith("data: "))
                    {
                        try
                        {
                            // Six is the length of "data: ", so "data: {...}" yields "{...}".
                            var json = line.Substring(6);
                            var data = JsonConvert.DeserializeObject<SseDelta>(json);
                            if (data?.Delta != null)
                            {
                                observer.OnNext(new ChatDeltaEvent(data.Delta));
                            }
                        }
                        catch (Exception ex)
                        {
                            // A bad chunk is logged and skipped so one malformed line does not
                            // terminate the stream.
                            _logger?.Info("Malformed SSE chunk: " + ex.Message);
                        }
                    }
                }

                // Reached after cancellation as well as at end of stream, so a cancelled read
                // still ends with completion rather than an error.
                observer.OnCompleted();
            });
        }
    }
}
