namespace OBSAVIK.Caches;

/// <summary>
/// Represents configuration options for caching, including Redis settings, compression,
/// key and payload limits, and expiration durations for memory and Redis caches.
/// </summary>
public class CachingOptions
{
    /// <summary>
    /// Gets or sets a value indicating whether Redis is enabled for caching.
    /// </summary>
    /// <remarks>
    /// This property determines whether the application uses Redis for distributed caching.
    /// When set to true, the application can leverage Redis for storing cache data across multiple instances.
    /// When set to false, the application relies solely on other caching mechanisms, such as in-memory caching.
    /// Configuration of Redis should be valid when this property is enabled to avoid runtime errors.
    /// </remarks>
    public bool RedisIsEnabled { get; set; }

    /// <summary>
    /// Gets or sets the configuration string used for caching-related settings,
    /// including Redis configuration when Redis is enabled.
    /// </summary>
    /// <remarks>
    /// This property typically holds the connection string or other configuration details
    /// required for caching mechanisms. When Redis is enabled, this property must contain
    /// a valid Redis configuration string, along with other optional configurations like
    /// key prefix or options for Redis behavior.
    /// </remarks>
    /// <example>
    /// For Redis configuration, the following format can be used:
    /// <code>
    /// Configuration = "127.0.0.1:6379,password=myRedisPassword,prefix=myApp:"
    /// </code>
    /// </example>
    public string? Configuration { get; set; }

    /// <summary>
    /// Gets or sets the maximum length of a cache key in characters.
    /// </summary>
    /// <remarks>
    /// This property defines the limit on the number of characters that a cache key can contain.
    /// If a key exceeds this length, caching operations that use the key will be skipped.
    /// The default value is 1024.
    /// </remarks>
    public int MaximumKeyLength { get; set; } = 1024;

    /// <summary>
    /// Gets or sets the maximum allowed payload size, in megabytes,
    /// for data stored or processed in distributed cache.
    /// </summary>
    /// <remarks>
    /// The value of this property determines the maximum size of objects
    /// that can be stored in or retrieved from the cache. It has a default
    /// value of 1 megabyte and should be configured accordingly to align
    /// with application and system requirements.
    /// </remarks>
    public int MaximumPayloadMegaBytes { get; set; } = 1;

    /// <summary>
    /// Gets or sets the name of the Redis instance.
    /// </summary>
    /// <remarks>
    /// When specified, this property serves as an identifier for the Redis instance,
    /// which bypasses the need to infer the name from the provided connection string.
    /// </remarks>
    public string? RedisInstanceName { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether data compression should be disabled when sending to or receiving data from redis cache.
    /// </summary>
    /// <value>
    /// <c>true</c> if compression is disabled; otherwise, <c>false</c>.
    /// </value>
    public bool DisableCompression { get; set; }

    /// <summary>
    /// Gets or sets the default duration, in minutes, for which data is cached in Redis
    /// when no explicit TTL is specified for a cached object.
    /// </summary>
    /// <remarks>
    /// This property determines the default expiration time for objects stored in the Redis cache.
    /// If no specific TTL is provided for a cached object, the value of <see cref="DefaultRedisLifeTimeInMinute"/> will be used.
    /// </remarks>
    public int? DefaultRedisLifeTimeInMinute { get; set; }

    /// <summary>
    /// Gets or sets the default duration, in minutes, for which data is cached in memory
    /// when no explicit TTL is specified for a cached object.
    /// </summary>
    /// <remarks>
    /// This property determines the default expiration time for objects stored in the memory cache.
    /// If no specific TTL is provided for a cached object, the value of <see cref="DefaultMemoryLifeTimeInMinute"/> will be used.
    /// </remarks>
    public int? DefaultMemoryLifeTimeInMinute { get; set; }
}
