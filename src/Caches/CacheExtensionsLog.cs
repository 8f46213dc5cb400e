/*
 * Declares the cache layer's log messages as partial extension methods on ILogger, which the
 * LoggerMessage source generator fills in with cached, pre-parsed templates. The five Error
 * methods (3100–3104) each name one cache backend and take the exception that was caught. The
 * Debug and Warning methods record why caching or invalidation was skipped. Event IDs run 3100 to
 * 3108 with no repeats, so log queries can filter on them.
 */
using Microsoft.Extensions.Logging;

namespace OBSAVIK.Caches;

/// <summary>
/// Source-generated log messages for cache extensions
/// </summary>
internal static partial class CacheExtensionsLog
{
    /// <summary>
    /// The template has no placeholder for the exception, so the generator attaches it to the log
    /// entry's exception field instead of writing it into the message text.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Error, Message = "An issue was encountered during the data caching process on the memory cache.", EventId = 3100)]
    public static partial void MemoryCacheError(this ILogger logger, Exception exception);

    [LoggerMessage(Level = LogLevel.Error, Message = "An issue was encountered during the data caching process on the distributed cache.", EventId = 3101)]
    public static partial void DistributedCacheError(this ILogger logger, Exception exception);

    [LoggerMessage(Level = LogLevel.Error, Message = "An issue was encountered during the data caching process on the distributed cache (unhashed).", EventId = 3102)]
    public static partial void DistributedCacheUnhashedError(this ILogger logger, Exception exception);

    [LoggerMessage(Level = LogLevel.Error, Message = "An issue was encountered during the data caching process on the hybrid cache.", EventId = 3103)]
    public static partial void HybridCacheError(this ILogger logger, Exception exception);

    [LoggerMessage(Level = LogLevel.Error, Message = "An issue was encountered during the data caching process on the redis instance.", EventId = 3104)]
    public static partial void RedisInstanceError(this ILogger logger, Exception exception);

    /// <summary>
    /// At Debug level this entry is written only when the logging category's minimum level is Debug
    /// or lower.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Debug, Message = "Caching is DISABLED via condition. Condition={ConditionName}", EventId = 3105)]
    public static partial void CachingDisabledByCondition(this ILogger logger, string conditionName);

    /// <summary>
    /// Template placeholders are bound to parameters by name, so ConfigKey and ConfigValue must
    /// keep matching configKey and configValue if either is renamed.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Debug, Message = "Caching is DISABLED via configuration. Key={ConfigKey} Value={ConfigValue}", EventId = 3106)]
    public static partial void CachingDisabledByConfiguration(this ILogger logger, string configKey, bool configValue);

    /// <summary>
    /// Logged at Warning, unlike the other skip notices, so it appears at common default minimum
    /// levels.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Warning, Message = "Concurrent cache invalidation already in flight for Key={CacheKey}; this request will be skipped.", EventId = 3107)]
    public static partial void ConcurrentInvalidationDropped(this ILogger logger, string cacheKey);

    [LoggerMessage(Level = LogLevel.Debug, Message = "Redis is disabled; SearchKeys returning empty for Pattern={Pattern}. Pattern-based MemoryCache invalidation requires Redis.", EventId = 3108)]
    public static partial void SearchKeysSkippedRedisDisabled(this ILogger logger, string? pattern);
}
