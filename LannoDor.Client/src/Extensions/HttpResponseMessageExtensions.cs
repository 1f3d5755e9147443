namespace LannoDor.Client.Extensions
{
    /// <summary>
    /// Turns an HTTP answer (or the task that brings it) into a ServerResult; see ServerResult for
    /// how results and errors are laid out. The task versions also catch the request's own
    /// exceptions, so a client method built on them never throws.
    /// </summary>
    public static class HttpResponseMessageExtensions
    {
        public static Task<ServerResult> ToServerResult(this HttpResponseMessage response)
        {
            return ServerResult.FromResponse(response);
        }

        public static Task<ServerResult<T>> ToServerResult<T>(this HttpResponseMessage response)
        {
            return ServerResult<T>.FromResponse(response);
        }

        public static async Task<ServerResult> ToServerResult(this Task<HttpResponseMessage> request)
        {
            try
            {
                return await ServerResult.FromResponse(await request);
            }
            catch (Exception e)
            {
                return ServerResult.FromError(e);
            }
        }

        public static async Task<ServerResult<T>> ToServerResult<T>(this Task<HttpResponseMessage> request)
        {
            try
            {
                return await ServerResult<T>.FromResponse(await request);
            }
            catch (Exception e)
            {
                return ServerResult<T>.FromError(e);
            }
        }
    }
}
