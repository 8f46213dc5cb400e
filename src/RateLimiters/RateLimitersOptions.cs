/*
 * Binds the list of rate limiter settings and declares source-generated warning logs with fixed
 * event ids 3000 to 3003.
 */
using Microsoft.Extensions.Logging;

namespace OBSAVIK.RateLimiters;

public class RateLimitersOptions
{
    /// <summary>
    /// Starts as an empty list, not null, when configuration supplies no entries.
    /// </summary>
    public IList<RateLimiterOptions> RateLimiters { get; set; } = [];
}

internal static partial class RateLimitersLog
{
    [LoggerMessage(EventId = 3000, Level = LogLevel.Warning, Message = "Attempted user-based rate limiting without authentication.")]
    public static partial void AttemptedWithoutAuth(this ILogger logger);

    [LoggerMessage(EventId = 3001, Level = LogLevel.Warning, Message = "Could not resolve IP address for rate limiting.")]
    public static partial void IpResolveFailed(this ILogger logger);

    [LoggerMessage(EventId = 3002, Level = LogLevel.Warning, Message = "Rate limit exceeded for path: {Path}")]
    public static partial void RateLimitExceeded(this ILogger logger, string path);

    /// <summary>
    /// The strategy value is taken as object and formatted into the message.
    /// </summary>
    [LoggerMessage(EventId = 3003, Level = LogLevel.Warning, Message = "Partition key could not be resolved for strategy {Strategy}")]
    public static partial void PartitionKeyResolveFailed(this ILogger logger, object strategy);
}
