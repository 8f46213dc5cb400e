using Microsoft.Extensions.Caching.Hybrid;
using Microsoft.Extensions.Caching.StackExchangeRedis;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Newtonsoft.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using StackExchange.Redis;
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace OBSAVIK.Caches;

/// <summary>
/// Provides extension methods and helpers for cache key generation, invalidation, and service registration.
/// </summary>
/// <remarks>
/// This class simplifies cache key management, cache invalidation by pattern, and dependency injection registration for caching services.
/// </remarks>
public static partial class CacheExtensions
{
    /// <summary>
    /// Represents the top-level category used for cache keys.
    /// </summary>
    public const string Category = "obsavik.iq;";
    /// <summary>
    /// Represents the memory cache type used for cache keys.
    /// </summary>
    public const string Memory = "memory";
    /// <summary>
    /// Represents the distributed cache type used for cache keys.
    /// </summary>
    public const string Distributed = "distributed";
    /// <summary>
    /// Represents the hybrid cache type used for cache keys.
    /// </summary>
    public const string Hybrid = "hybrid";
    /// <summary>
    /// Represents the entity type used for cache keys.
    /// </summary>
    public const string Entity = "entityCache";
    /// <summary>
    /// Represents the identity user type used for cache keys.
    /// </summary>
    public const string IdentityUser = "identityUserCache";

    /// <summary>
    /// Used with DisableUnderlyingData so that a read never produces a value of its own; a cache
    /// miss comes back as default, which is null for the reference types the callers use.
    /// </summary>
    private static ValueTask<T> NoOpFactory<T>(CancellationToken cancellationToken)
    {
        return new ValueTask<T>(default(T)!);
    }

    /// <summary>
    /// Runs a caller's factory inside HybridCache and records whether it failed, so that the
    /// factory's own error reaches the caller and is not taken for a cache error.
    /// </summary>
    private sealed class FactoryCall<T>(Func<Task<T>> factory)
    {
        public bool Failed { get; private set; }

        public async ValueTask<T> RunAsync(CancellationToken cancellationToken)
        {
            try
            {
                return await factory.Invoke().ConfigureAwait(false);
            }
            catch
            {
                Failed = true;
                throw;
            }
        }
    }

    /// <summary>
    /// Gets the cache entity type name from the supplied metadata.
    /// </summary>
    /// <param name="entityTypeInfo">The entity type metadata.</param>
    /// <returns>The cache entity type name.</returns>
    public static string GetEntityTypeName(TypeInfo entityTypeInfo)
    {
        // A plain type gives its short name, so two types with the same name in different
        // namespaces share keys.
        var key = entityTypeInfo.Name;
        // A generic type, open or closed, gives its definition's full name; a closed one adds its
        // type arguments' names, so OrderCacheItem<Order> gives "Namespace.Order`1<Order>".
        if (entityTypeInfo.IsGenericType) 
        {
            // This is a cached version of a source entity: so remove the tail of the name
            key = entityTypeInfo.GetGenericTypeDefinition().FullName!.Replace("CacheItem", "");
            if (!entityTypeInfo.IsGenericTypeDefinition)
            {
                key += "<" + string.Join(",", entityTypeInfo.GenericTypeArguments.Select(GetEntityTypeName)) + ">";
            }
        }
        return key;
    }

    /// <summary>
    /// Gets the cache entity type name for the specified .NET type.
    /// </summary>
    /// <param name="entityType">The entity CLR type.</param>
    /// <returns>The cache entity type name.</returns>
    public static string GetEntityTypeName(Type entityType)
        => GetEntityTypeName(entityType.GetTypeInfo());

    /// <summary>
    /// Gets the cache entity type name for the specified generic entity type.
    /// </summary>
    /// <typeparam name="TEntity">The entity CLR type.</typeparam>
    /// <returns>The cache entity type name.</returns>
    public static string GetEntityTypeName<TEntity>()
        => GetEntityTypeName(typeof(TEntity));

    /// <summary>
    /// Returns cache key for the specified entity type and postfix parameters.
    /// </summary>
    /// <param name="entityType">Entity type</param>
    /// <param name="cacheType">Kind of cache, e.g., Distributed or Memory</param>
    /// <param name="prefix">Cache key prefix</param>
    /// <param name="postfixParams">Optional postfix parameters</param>
    /// <returns>Cache key</returns>
    public static string GetCacheKey(Type entityType, string cacheType, string prefix, params object[] postfixParams)
    {
        ArgumentNullException.ThrowIfNull(entityType);
        ArgumentException.ThrowIfNullOrWhiteSpace(prefix);

        // Example: category, Memory, prefix "entityCache" and type Order give
        // "obsavik.iq;memory:entityCache:entity-Order". The category ends in ';', so no separator
        // follows it.
        var cacheKey = $"{Category}{cacheType}:{prefix}:entity-{GetEntityTypeName(entityType)}";
        // Each postfix is joined with '-' through its ToString(), so ("Order", 5, "en") becomes
        // "...entity-Order-5-en". A null postfix adds a bare "-".
        if (postfixParams.Length > 0)
        {
            return postfixParams.Aggregate(cacheKey, (current, postfixParam) => current + $"-{postfixParam}");
        }
        return cacheKey;
    }

    /// <summary>
    /// Builds a cache key for the specified entity type and postfix parameters.
    /// </summary>
    /// <typeparam name="TEntity">The entity CLR type.</typeparam>
    /// <param name="cacheType">Cache segment.</param>
    /// <param name="prefix">Cache key prefix.</param>
    /// <param name="postfixParams">Optional postfix parameters.</param>
    /// <returns>The built cache key.</returns>
    public static string GetCacheKey<TEntity>(string cacheType, string prefix, params object[] postfixParams)
    {
        // Checked again here so the error names the parameter of this overload.
        ArgumentException.ThrowIfNullOrWhiteSpace(prefix);

        return GetCacheKey(typeof(TEntity), cacheType, prefix, postfixParams);
    }

    /// <summary>
    /// Returns cache search pattern for specified entity type name, using given prefix and postfix parameters.
    /// </summary>
    /// <param name="cacheType">Kind of cache, e.g., Distributed, Memory or Entity</param>
    /// <param name="prefix">Key prefix</param>
    /// <param name="entityTypeName">Full name of entity type</param>
    /// <param name="postfixParams">Optional postfix terms</param>
    /// <returns>Search pattern for given args</returns>
    public static string GetSearchPattern(string cacheType, string prefix, string entityTypeName, params object[] postfixParams)
    {
        // The pattern has the same layout as GetCacheKey, so a pattern built from the same
        // arguments matches that key and anything that extends it.
        var cacheKey = Category + cacheType;
        if (!string.IsNullOrWhiteSpace(prefix))
        {
            cacheKey += ":" + prefix;
        }
        else
        {
            // With no prefix, "*" stands in for ":prefix", so any prefix matches.
            cacheKey += "*";
        }

        if (!string.IsNullOrWhiteSpace(entityTypeName))
        {
            cacheKey += ":entity-" + entityTypeName;
        }
        else if (!cacheKey.EndsWith('*'))
        {
            cacheKey += "*";
        }

        if (postfixParams.Length > 0)
        {
            cacheKey = postfixParams.Aggregate(cacheKey, (current, postfixParam) => current + $"-{postfixParam}");
        }

        // The result always ends in '*', so keys with more postfixes also match. Example:
        // ("distributed", "entityCache", "Order", 5) gives
        // "obsavik.iq;distributed:entityCache:entity-Order-5*", which also matches "-50".
        if (!cacheKey.EndsWith('*'))
        {
            cacheKey += "*";
        }

        return cacheKey;
    }

    /// <summary>
    /// Returns cache search pattern for specified entity type, using given prefix and postfix parameters.
    /// </summary>
    /// <param name="cacheType">Kind of cache, e.g., Distributed, Memory or Entity</param>
    /// <param name="prefix">Key prefix</param>
    /// <param name="postfixParams">Optional postfix parameters</param>
    /// <returns>Cache key for the specified entity</returns>
    public static string GetSearchPattern<TEntity>(string cacheType, string prefix, params object[] postfixParams)
        where TEntity : class
    {
        return GetSearchPattern(cacheType, prefix, GetEntityTypeName<TEntity>(), postfixParams);
    }

    /// <summary>
    /// Searches keys by using the Redis server, supporting glob search patterns such as `*`, `?`
    /// </summary>
    /// <param name="serviceProvider"></param>
    /// <param name="pattern">Glob search pattern, e.g. "*app*:*:*user*:*"</param>
    /// <param name="pageSize">Maximum number of keys to discover per page</param>
    /// <param name="cancellationToken"></param>
    public static async Task<ICollection<string>> SearchKeys(IServiceProvider serviceProvider, string pattern, int pageSize = 1000, CancellationToken cancellationToken = default)
    {
        var configuration = serviceProvider.GetRequiredService<IConfiguration>();
        // With Redis turned off in configuration, nothing is searched and the result is empty
        // rather than an error.
        var isRedisEnabled = configuration.GetValue<bool>("Redis:IsEnabled");
        if (!isRedisEnabled)
        {
            var logger = serviceProvider.GetRequiredService<ILoggerFactory>().CreateLogger(nameof(CacheExtensions));
            CacheExtensionsLog.SearchKeysSkippedRedisDisabled(logger, pattern);
            return new List<string>();
        }

        // A set, because a key served by more than one server, for example a primary and its
        // replica, would otherwise appear twice.
        var keys = new HashSet<string>();
        // A trailing '*' is always forced, so an exact key also matches longer keys that begin
        // with it.
        if (!pattern.EndsWith('*'))
        {
            pattern += "*";
        }

        try
        {
            // This is the connection registered by RegisterCacheServices under the same key name.
            // Without it, or while it is disconnected, the result is empty.
            var connectionMultiplexer = serviceProvider.GetKeyedService<IConnectionMultiplexer>("CacheExtensions");
            if (connectionMultiplexer != null && connectionMultiplexer.IsConnected)
            {
                var redisDatabase = connectionMultiplexer.GetDatabase();
                foreach (var server in redisDatabase.Multiplexer.GetServers())
                {
                    // KeysAsync scans in pages of pageSize, so one call may make many round trips.
                    // The database index matters because keys are per database.
                    await foreach (var key in server.KeysAsync(redisDatabase.Database, pattern, pageSize).WithCancellation(cancellationToken).ConfigureAwait(false))
                    {
                        var current = key.ToString();
                        if (!string.IsNullOrWhiteSpace(current))
                        {
                            keys.Add(current);
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            var logger = serviceProvider.GetRequiredService<ILoggerFactory>().CreateLogger(nameof(CacheExtensions));
            CacheExtensionsLog.RedisInstanceError(logger, ex);
        }

        return keys;
    }

    /// <summary>
    /// Weak keys let a disposed logger factory be collected along with its cached logger.
    /// </summary>
    private static readonly ConditionalWeakTable<ILoggerFactory, ILogger> LoggerCache = new();

    /// <summary>
    /// A caller's condition takes priority over the "Cache:IsEnabled" setting; the setting is read
    /// only when no condition is given. A missing setting reads as false, so caching is off by
    /// default.
    /// </summary>
    private static bool CheckCacheIsDisabled(IServiceProvider serviceProvider, Func<bool>? disableCacheCondition = null)
    {
        if (disableCacheCondition != null)
        {
            var isDisabled = disableCacheCondition();
            if (isDisabled)
            {
                var logger = GetOrCreateLogger(serviceProvider);
                CacheExtensionsLog.CachingDisabledByCondition(logger, disableCacheCondition.Method.Name);
            }

            return isDisabled;
        }
        else
        {
            var isNotEnabled = !serviceProvider.GetRequiredService<IConfiguration>().GetValue<bool>("Cache:IsEnabled");
            if (isNotEnabled)
            {
                var logger = GetOrCreateLogger(serviceProvider);
                CacheExtensionsLog.CachingDisabledByConfiguration(logger, "Cache:IsEnabled", false);
            }

            return isNotEnabled;
        }
    }

    private static ILogger GetOrCreateLogger(IServiceProvider serviceProvider)
    {
        var loggerFactory = serviceProvider.GetRequiredService<ILoggerFactory>();

        // A factory already in the table reuses its logger; the static lambda captures nothing.
        return LoggerCache.GetValue(loggerFactory, static f => f.CreateLogger(nameof(CacheExtensions)));
    }

    /// <summary>
    /// Registers caching services on the supplied IServiceCollection according to the cache options you provide.
    /// </summary>
    /// <param name="services">The service collection to register services (HybridCache, distributed cache and/or Redis connection) on.</param>
    /// <param name="cachingOptionsConfigurator">Callback which configures `CachingOptions` (Configuration string, memory/redis lifetimes, payload limits, compression, etc.). Use the reference to mutate cache behavior.</param>
    /// <returns>The same <see cref="IServiceCollection"/> instance to allow fluent chaining.</returns>
    /// <exception cref="ArgumentException">Thrown when the Redis configuration string is missing or empty.</exception>
    public static IServiceCollection RegisterCacheServices(this IServiceCollection services, Action<CachingOptions> cachingOptionsConfigurator)
    {
        var cachingOptions = new CachingOptions();
        // The options are read once here. Later changes to this object still reach
        // HybridCacheOptions, because the same instance is kept by ConfigureHybridCacheOptions.
        cachingOptionsConfigurator.Invoke(cachingOptions);

        // HybridCache
        if (!services.Any(x => x.ServiceType == typeof(HybridCache)))
        {
            services.AddHybridCache();
        }

        // This is added on every call. When called more than once, each configurator runs in order
        // and the last one wins.
        services.AddSingleton<IConfigureOptions<HybridCacheOptions>>(new ConfigureHybridCacheOptions(cachingOptions));

        // Both branches end with the Newtonsoft factory as the effective serializer factory;
        // Replace swaps the first existing registration.
        if (!services.Any(x => x.ServiceType == typeof(IHybridCacheSerializerFactory)))
        {
            services.AddSingleton<IHybridCacheSerializerFactory, NewtonsoftHybridCacheJsonSerializerFactory>();
        }
        else
        {
            services.Replace(ServiceDescriptor.Singleton<IHybridCacheSerializerFactory, NewtonsoftHybridCacheJsonSerializerFactory>());
        }

        // Redis
        if (cachingOptions.RedisIsEnabled)
        {
            // A Redis connection string is required once Redis is enabled. Without one, an
            // ArgumentException is thrown at registration time, not on first use.
            ArgumentException.ThrowIfNullOrWhiteSpace(cachingOptions.Configuration);
            // Parsed here so a malformed string fails at startup. This instance is used only by
            // the keyed multiplexer below.
            var configurationOptions = ConfigurationOptions.Parse(cachingOptions.Configuration);
            // If RedisCacheOptions are already being configured, only another Configure step is
            // added, so the distributed cache is not registered twice.
            if (!services.Any(x => x.ServiceType == typeof(IConfigureOptions<RedisCacheOptions>)))
            {
                services.AddStackExchangeRedisCache(options =>
                {
                    options.InstanceName = cachingOptions.RedisInstanceName;
                    // A connection string that was already set on the options is preferred over
                    // the one from CachingOptions.
                    options.ConfigurationOptions = ConfigurationOptions.Parse(options.Configuration ?? cachingOptions.Configuration);
                    options.Configuration = null; // Otherwise AddStackExchangeRedisCache options will fail and won't let us set the configurationOptions from above.
                    ConfigureRedisOptions(options.ConfigurationOptions);
                });
            }
            else
            {
                services.Configure<RedisCacheOptions>(options =>
                {
                    options.InstanceName = cachingOptions.RedisInstanceName;
                    options.ConfigurationOptions = ConfigurationOptions.Parse(options.Configuration ?? cachingOptions.Configuration);
                    options.Configuration = null; // Otherwise AddStackExchangeRedisCache options will fail and won't let us set the configurationOptions from above.
                    ConfigureRedisOptions(options.ConfigurationOptions);
                });
            }

            ArgumentNullException.ThrowIfNull(configurationOptions);
            // Keyed, so this multiplexer does not clash with other IConnectionMultiplexer
            // registrations. It is created lazily on first resolve, and Connect blocks until then.
            services.AddKeyedSingleton<IConnectionMultiplexer>("CacheExtensions", (_,_) =>
            {
                ConfigureRedisOptions(configurationOptions);
                return ConnectionMultiplexer.Connect(configurationOptions);
            });
        }

        return services;
    }

    internal static void ConfigureRedisOptions(ConfigurationOptions configurationOptions)
    {
        // Keeps the application starting while Redis is unreachable; the multiplexer keeps
        // retrying in the background.
        configurationOptions.AbortOnConnectFail = false;
        // The Math.Max values are floors: larger configured values are kept, smaller ones are
        // raised to 5 retries, a 4000 ms connect timeout and a 5000 ms sync timeout.
        configurationOptions.ConnectRetry = Math.Max(configurationOptions.ConnectRetry, 5);
        configurationOptions.ConnectTimeout = Math.Max(configurationOptions.ConnectTimeout, 4000);
        configurationOptions.SyncTimeout = Math.Max(configurationOptions.SyncTimeout, 5000);
        // A keep-alive of zero or less falls back to 60 seconds.
        configurationOptions.KeepAlive = configurationOptions.KeepAlive > 0 ? configurationOptions.KeepAlive : 60;
        // The default client name is the application domain name plus the machine name, so
        // connections can be told apart on the server.
        configurationOptions.ClientName = string.IsNullOrWhiteSpace(configurationOptions.ClientName)
            ? AppDomain.CurrentDomain.FriendlyName + "-" + Environment.MachineName : configurationOptions.ClientName;
        // Always replaces any configured policy with a linear 1000 ms reconnect interval.
        configurationOptions.ReconnectRetryPolicy = new LinearRetry(1000);
    }

    /// <summary>
    /// Applies the CachingOptions to HybridCacheOptions when the options are first built.
    /// </summary>
    private sealed class ConfigureHybridCacheOptions : IConfigureOptions<HybridCacheOptions>
    {
        private readonly CachingOptions _cachingOptions;

        public ConfigureHybridCacheOptions(CachingOptions cachingOptions)
        {
            _cachingOptions = cachingOptions;
        }

        public void Configure(HybridCacheOptions options)
        {
            options.DisableCompression = _cachingOptions.DisableCompression;
            options.MaximumKeyLength = _cachingOptions.MaximumKeyLength;
            // Megabytes become bytes; for example, 8 becomes 8388608. Because this is integer
            // math, values above 2047 overflow.
            options.MaximumPayloadBytes = _cachingOptions.MaximumPayloadMegaBytes * 1024 * 1024;
            // These are the defaults when an entry gives no options: 1440 minutes (one day) in
            // Redis and 60 minutes in memory.
            options.DefaultEntryOptions = new HybridCacheEntryOptions
            {
                Expiration = TimeSpan.FromMinutes(_cachingOptions.DefaultRedisLifeTimeInMinute ?? 1440),
                LocalCacheExpiration = TimeSpan.FromMinutes(_cachingOptions.DefaultMemoryLifeTimeInMinute ?? 60)
            };
        }
    }
}
