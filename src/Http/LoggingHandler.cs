using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace OBSAVIK.Http;

/// <summary>
/// Logs each request's method and URL, then its response's status code and elapsed time, or the
/// exception of a send that failed.
/// </summary>
public class LoggingHandler : DelegatingHandler
{
    private readonly ILogger<LoggingHandler> _logger;

    public LoggingHandler(ILogger<LoggingHandler> logger)
    {
        _logger = logger;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var url = request.RequestUri?.ToString() ?? "unknown";
        HttpClientExtensionsLog.RequestStarting(_logger, request.Method.Method, url);
        var stopwatch = Stopwatch.StartNew();
        try
        {
            var response = await base.SendAsync(request, cancellationToken);
            HttpClientExtensionsLog.ResponseReceived(_logger, request.Method.Method, url, (int)response.StatusCode, stopwatch.ElapsedMilliseconds);
            return response;
        }
        catch (Exception ex)
        {
            HttpClientExtensionsLog.RequestFailed(_logger, request.Method.Method, url, stopwatch.ElapsedMilliseconds, ex);
            throw;
        }
    }
}
