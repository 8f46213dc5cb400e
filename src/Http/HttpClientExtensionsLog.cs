/*
 * Declares the log messages written by the HTTP registration code as LoggerMessage partial
 * methods. The logging source generator emits their bodies, so no template is parsed at each call.
 * Event IDs 5010 to 5012 serve LoggingHandler's per-request logging, and 5020 to 5025 serve the
 * timeout, retry and circuit-breaker callbacks. Each kind of message can therefore be filtered by
 * its ID.
 */
using Microsoft.Extensions.Logging;

namespace OBSAVIK.Http;

internal static partial class HttpClientExtensionsLog
{
    #region LoggingHandler

    /// <summary>
    /// Logged before the request is sent, so it appears even when the call later fails or times
    /// out.
    /// </summary>
    [LoggerMessage(EventId = 5010, Level = LogLevel.Information, Message = "HTTP {Method} {Url}")]
    public static partial void RequestStarting(this ILogger logger, string method, string url);

    [LoggerMessage(EventId = 5011, Level = LogLevel.Information, Message = "HTTP {Method} {Url} responded {StatusCode} in {ElapsedMilliseconds}ms")]
    public static partial void ResponseReceived(this ILogger logger, string method, string url, int statusCode, long elapsedMilliseconds);

    [LoggerMessage(EventId = 5012, Level = LogLevel.Error, Message = "HTTP {Method} {Url} failed after {ElapsedMilliseconds}ms")]
    public static partial void RequestFailed(this ILogger logger, string method, string url, long elapsedMilliseconds, Exception exception);

    #endregion

    #region Timeouts y reintentos

    /// <summary>
    /// The exception parameter is attached to the log entry rather than placed in the message
    /// template.
    /// </summary>
    [LoggerMessage(EventId = 5020, Level = LogLevel.Warning, Message = "Per-try timeout after {TimeoutSeconds}s for {Url}")]
    public static partial void PerTryTimeoutWarn(this ILogger logger, double timeoutSeconds, string url, Exception exception);

    /// <summary>
    /// Attempt counts from 1, and DelaySeconds is the wait that comes before that attempt.
    /// </summary>
    [LoggerMessage(EventId = 5021, Level = LogLevel.Warning, Message = "Retry {Attempt} for {Url} after {DelaySeconds}s due to {Reason}")]
    public static partial void RetryWarn(this ILogger logger, int attempt, string url, double delaySeconds, string reason);

    #endregion

    #region Circuit breaker

    [LoggerMessage(EventId = 5022, Level = LogLevel.Error, Message = "Circuit broken for {DelaySeconds}s due to {Reason}")]
    public static partial void CircuitBrokenError(this ILogger logger, double delaySeconds, string reason);

    [LoggerMessage(EventId = 5023, Level = LogLevel.Information, Message = "Circuit breaker reset")]
    public static partial void CircuitResetInfo(this ILogger logger);

    [LoggerMessage(EventId = 5024, Level = LogLevel.Information, Message = "Circuit breaker is half-open")]
    public static partial void CircuitHalfOpenInfo(this ILogger logger);

    #endregion

    #region Deadline total

    /// <summary>
    /// Logged at Error, unlike the per-try Warning, because no attempt remains once the overall
    /// deadline has passed.
    /// </summary>
    [LoggerMessage(EventId = 5025, Level = LogLevel.Error, Message = "OVERALL timeout after {TimeoutSeconds}s for {Url}")]
    public static partial void OverallTimeoutError(this ILogger logger, double timeoutSeconds, string url);

    #endregion
}
