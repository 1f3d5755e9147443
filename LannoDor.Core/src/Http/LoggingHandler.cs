using System.Diagnostics;
using LannoDor.Logging;

namespace LannoDor.Core.Http;

/// <summary>
/// Logs each request with the status code and the time its answer took.
/// </summary>
public class LoggingHandler : DelegatingHandler
{
    private readonly ILogger _logger;

    public LoggingHandler(ILoggerFactory loggerFactory)
    {
        _logger = loggerFactory.GetLogger<LoggingHandler>();
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // The query is left out: it can hold a storage signature.
        var uri = request.RequestUri?.GetLeftPart(UriPartial.Path);
        var stopwatch = Stopwatch.StartNew();
        try
        {
            var response = await base.SendAsync(request, cancellationToken)
                .ConfigureAwait(false);
            _logger.Debug("{0} {1} answered {2} in {3} ms", request.Method, uri, (int)response.StatusCode, stopwatch.ElapsedMilliseconds);
            return response;
        }
        catch (Exception e)
        {
            _logger.Warn(e, "{0} {1} failed after {2} ms", request.Method, uri, stopwatch.ElapsedMilliseconds);
            throw;
        }
    }
}
