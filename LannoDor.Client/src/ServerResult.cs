using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LannoDor.Client
{
    /// <summary>
    /// How results and errors work in every service client of this part:
    /// - A client method never throws for an HTTP or transport failure. It sends its request through
    ///   the HttpClient it was given (relative route, the base address is on the HttpClient) and
    ///   turns the answer into a ServerResult with the ToServerResult extensions
    ///   (LannoDor.Client.Extensions).
    /// - A 2xx answer gives IsSuccessful = true; ServerResult&lt;T&gt; then carries the JSON body,
    ///   read with Newtonsoft, in Payload (an empty body gives default(T)).
    /// - Any other status gives IsSuccessful = false with StatusCode and Response set; the body is
    ///   read as the error: a JSON object's "message" (or "error"/"errorMessage") becomes
    ///   ErrorMessage and its "fieldErrors" (or "errors") object becomes FieldErrors; a JSON string
    ///   becomes ErrorMessage as it is, and any other body as trimmed text.
    /// - An exception (no answer, cancellation, unreadable JSON) gives IsSuccessful = false with
    ///   Exception set and no Response.
    /// Request bodies are sent as JSON through Newtonsoft (HttpClient.PostAsJsonAsync/PutAsJsonAsync
    /// of Microsoft.AspNet.WebApi.Client, which use Newtonsoft).
    /// </summary>
    public class ServerResult
    {
        public ServerResult(HttpResponseMessage response, Exception exception, string errorMessage)
        {
            Response = response;
            Exception = exception;
            ErrorMessage = errorMessage;
        }

        public HttpResponseMessage Response { get; }

        public Exception Exception { get; }

        public string ErrorMessage { get; protected set; }

        public IDictionary<string, string[]> FieldErrors { get; protected set; } = new Dictionary<string, string[]>();

        /// <summary>
        /// Zero when no answer came back.
        /// </summary>
        public HttpStatusCode StatusCode => Response?.StatusCode ?? 0;

        public bool IsSuccessful => Exception == null && Response != null && Response.IsSuccessStatusCode;

        public bool IsUnauthorized => StatusCode == HttpStatusCode.Unauthorized;

        public bool IsServiceUnavailable => StatusCode == HttpStatusCode.ServiceUnavailable;

        public static async Task<ServerResult> FromResponse(HttpResponseMessage response)
        {
            if (response.IsSuccessStatusCode)
                return new ServerResult(response, null, null);

            var result = new ServerResult(response, null, null);
            await result.ReadError(response);
            return result;
        }

        public static ServerResult FromError(Exception exception)
        {
            return new ServerResult(null, exception, exception?.Message);
        }

        protected async Task ReadError(HttpResponseMessage response)
        {
            var body = response.Content == null ? null : await response.Content.ReadAsStringAsync();
            ErrorMessage = response.ReasonPhrase;
            if (string.IsNullOrWhiteSpace(body))
                return;

            try
            {
                var token = JToken.Parse(body);
                if (token.Type == JTokenType.String)
                {
                    ErrorMessage = (string)token;
                    return;
                }

                if (token is JObject error)
                {
                    ErrorMessage = (string)(error["message"] ?? error["error"] ?? error["errorMessage"]) ?? ErrorMessage;
                    if ((error["fieldErrors"] ?? error["errors"]) is JObject fields)
                    {
                        FieldErrors = fields.Properties().ToDictionary(
                            p => p.Name,
                            p => p.Value is JArray array ? array.Select(v => (string)v).ToArray() : new[] { (string)p.Value });
                    }
                    return;
                }
            }
            catch (JsonReaderException)
            {
            }

            ErrorMessage = body.Trim();
        }
    }

    public class ServerResult<T> : ServerResult
    {
        public ServerResult(HttpResponseMessage response, T payload, Exception exception, string errorMessage)
            : base(response, exception, errorMessage)
        {
            Payload = payload;
        }

        public T Payload { get; set; }

        public static new async Task<ServerResult<T>> FromResponse(HttpResponseMessage response)
        {
            if (!response.IsSuccessStatusCode)
            {
                var failed = new ServerResult<T>(response, default, null, null);
                await failed.ReadError(response);
                return failed;
            }

            var body = response.Content == null ? null : await response.Content.ReadAsStringAsync();
            var payload = string.IsNullOrWhiteSpace(body) ? default : JsonConvert.DeserializeObject<T>(body);
            return new ServerResult<T>(response, payload, null, null);
        }

        public static new ServerResult<T> FromError(Exception exception)
        {
            return new ServerResult<T>(null, default, exception, exception?.Message);
        }
    }
}
