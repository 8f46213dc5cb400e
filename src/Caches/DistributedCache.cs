using Microsoft.Extensions.Caching.Hybrid;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using StackExchange.Redis;
using System.Collections.Concurrent;
using System.Text;

namespace OBSAVIK.Caches;

public static partial class CacheExtensions
{
    /// <summary>
    /// Provides distributed cache helpers, including Redis-backed unhashed cache operations.
    /// </summary>
    public static class DistributedCache
    {
        /// <summary>
        /// Returns cache key for the specified entity type and postfix parameters.
        /// </summary>
        /// <param name="entityType">Entity type</param>
        /// <param name="prefix">Cache key prefix</param>
        /// <param name="postfixParams">Optional postfix parameters</param>
        /// <returns>Cache Key</returns>
        public static string GetCacheKey(Type entityType, string prefix, params object[] postfixParams)
        {
            // The segment is "distributed"; SearchKeys patterns must use the same segment to find
            // these keys.
            return CacheExtensions.GetCacheKey(entityType, Distributed, prefix, postfixParams);
        }

        /// <summary>
        /// Returns cache key for the specified entity type and postfix parameters.
        /// </summary>
        /// <param name="prefix">Cache key prefix</param>
        /// <param name="postfixParams">Optional postfix parameters</param>
        /// <returns>Cache key for the specified entity</returns>
        public static string GetCacheKey<TEntity>(string prefix, params object[] postfixParams)
        {
            return CacheExtensions.GetCacheKey<TEntity>(Distributed, prefix, postfixParams);
        }

        /// <summary>
        /// Returns cache key for the specified entity type and postfix parameters.
        /// </summary>
        /// <param name="entityType">Entity type</param>
        /// <param name="postfixParams">Optional postfix parameters</param>
        /// <returns>Cache key for the specified entity</returns>
        public static string GetEntityCacheKey(Type entityType, params object[] postfixParams)
        {
            return GetCacheKey(entityType, Entity, postfixParams);
        }

        /// <summary>
        /// Returns cache key for the specified entity type and postfix parameters.
        /// </summary>
        /// <param name="postfixParams">Optional postfix parameters</param>
        /// <returns>Cache key for the specified entity</returns>
        public static string GetEntityCacheKey<TEntity>(params object[] postfixParams)
        {
            return GetCacheKey<TEntity>(Entity, postfixParams);
        }

        /// <summary>
        /// Returns cache key for the specified entity type and postfix parameters.
        /// </summary>
        /// <param name="entityType">Entity type</param>
        /// <param name="postfixParams">Optional postfix parameters</param>
        /// <returns>Cache key for the specified entity</returns>
        public static string GetIdentityUserCacheKey(Type entityType, params object[] postfixParams)
        {
            return GetCacheKey(entityType, IdentityUser, postfixParams);
        }

        /// <summary>
        /// Returns cache key for the specified entity type and postfix parameters.
        /// </summary>
        /// <param name="postfixParams">Optional postfix parameters</param>
        /// <returns>Cache key for the specified entity</returns>
        public static string GetIdentityUserCacheKey<TEntity>(params object[] postfixParams)
        {
            return GetIdentityUserCacheKey(typeof(TEntity), postfixParams);
        }

        /// <summary>
        /// Returns cache search pattern for specified entity type using prefix and postfix parameters.
        /// </summary>
        /// <param name="prefix">Key prefix</param>
        /// <param name="entityTypeName">Full name of entity type</param>
        /// <param name="postfixParams">Optional postfix terms</param>
        /// <returns>Search pattern for given args</returns>
        public static string GetSearchPattern(string prefix, string entityTypeName, params object[] postfixParams)
        {
            return CacheExtensions.GetSearchPattern(Distributed, prefix, entityTypeName, postfixParams);
        }

        /// <summary>
        /// Returns cache search pattern for specified entity type, using given prefix and postfix parameters.
        /// </summary>
        /// <param name="prefix">Key prefix</param>
        /// <param name="postfixParams">Optional postfix parameters</param>
        /// <returns>Cache key for the specified entity</returns>
        public static string GetSearchPattern<TEntity>(string prefix, params object[] postfixParams)
            where TEntity : class
        {
            return CacheExtensions.GetSearchPattern<TEntity>(Distributed, prefix, postfixParams);
        }

        /// <summary>
        /// Returns cache search pattern for specified entity type, using given prefix and postfix parameters.
        /// </summary>
        /// <param name="postfixParams">Optional postfix parameters</param>
        /// <returns>Cache key for the specified entity</returns>
        public static string GetEntitySearchPattern<TEntity>(params object[] postfixParams)
            where TEntity : class
        {
            // Example for type Order with postfix 5:
            // "obsavik.iq;distributed:entityCache:entity-Order-5*".
            return CacheExtensions.GetSearchPattern<TEntity>(Distributed, Entity, postfixParams);
        }

        /// <summary>
        /// Executes the async method of type TEntity and stores item into cache, then return item
        /// </summary>
        /// <param name="serviceProvider">ServiceProvider</param>
        /// <param name="cacheKey">Key to store or return from cache</param>
        /// <param name="factory">Async factory method of type TEntity to execute</param>
        /// <param name="redisExpiry">Redis expiry TimeSpan (default: configuration key 'Cache:DefaultRedisLifeTimeInMinute')</param>
        /// <param name="disableCacheCondition">Optional callback which checks and returns true for not using cache at all</param>
        /// <param name="cancellationToken"></param>
        public static async Task<TEntity> GetOrStoreCacheAsync<TEntity>(IServiceProvider serviceProvider, string cacheKey, Func<Task<TEntity>> factory, TimeSpan? redisExpiry = null, Func<bool>? disableCacheCondition = null, CancellationToken cancellationToken = default)
            where TEntity : class
        {
            if (CheckCacheIsDisabled(serviceProvider, disableCacheCondition))
            {
                return await factory.Invoke().ConfigureAwait(false);
            }

            var configuration = serviceProvider.GetRequiredService<IConfiguration>();
            var factoryCall = new FactoryCall<TEntity>(factory);
            try
            {
                var cache = serviceProvider.GetRequiredService<Microsoft.Extensions.Caching.Hybrid.HybridCache>();
                // DisableLocalCache skips process memory, so every instance sees the same Redis
                // value. The value goes through the HybridCache serializer, not the raw JSON used
                // by the Unhashed methods.
                return await cache.GetOrCreateAsync(
                    cacheKey,
                    factoryCall.RunAsync,
                    new HybridCacheEntryOptions
                    {
                        Expiration = redisExpiry ?? TimeSpan.FromMinutes(configuration.GetValue<int>("Cache:DefaultRedisLifeTimeInMinute", 1440)),
                        Flags = HybridCacheEntryFlags.DisableLocalCache
                    },
                    cancellationToken: cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (!factoryCall.Failed && !cancellationToken.IsCancellationRequested)
            {
                var logger = serviceProvider.GetRequiredService<ILoggerFactory>().CreateLogger(nameof(CacheExtensions));
                CacheExtensionsLog.DistributedCacheError(logger, ex);

                return await factory.Invoke().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Executes the async method of type TEntity using already built cache key into cache, then return item
        /// </summary>
        /// <param name="serviceProvider">ServiceProvider</param>
        /// <param name="cacheKey">Key to store or return from cache</param>
        /// <param name="factory">Async factory method of type TEntity to execute</param>
        /// <param name="redisExpiry">Redis expiry TimeSpan (default: configuration key 'Cache:DefaultRedisLifeTimeInMinute')</param>
        /// <param name="disableCacheCondition">Optional callback which checks and returns true for not using cache at all</param>
        /// <param name="cancellationToken"></param>
        public static async Task<TEntity> GetOrStoreUnhashedCacheAsync<TEntity>(IServiceProvider serviceProvider, string cacheKey, Func<Task<TEntity>> factory, TimeSpan? redisExpiry = null, Func<bool>? disableCacheCondition = null, CancellationToken cancellationToken = default)
            where TEntity : class
        {
            // Unhashed entries are raw JSON strings stored directly under the given key with
            // StringSet. They bypass HybridCache, so other clients can read them by name.
            if (CheckCacheIsDisabled(serviceProvider, disableCacheCondition))
            {
                return await factory.Invoke().ConfigureAwait(false);
            }

            // A fast path without the lock. A cached null cannot be told apart from a miss, so it
            // is recomputed each time.
            var cached = await GetUnhashedCacheAsync<TEntity>(serviceProvider, cacheKey, disableCacheCondition, cancellationToken).ConfigureAwait(false);
            if (cached != null)
            {
                return cached;
            }

            // There is one gate per key inside this process, so only one caller runs the factory
            // while the others wait and then read the stored value. Other processes are not
            // coordinated.
            var gate = UnhashedGates.GetOrAdd(cacheKey, _ => new SemaphoreSlim(1, 1));
            await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // Checked again under the lock, because the caller that held it may have just
                // stored the value.
                var cachedAfterLock = await GetUnhashedCacheAsync<TEntity>(serviceProvider, cacheKey, disableCacheCondition, cancellationToken).ConfigureAwait(false);
                if (cachedAfterLock != null)
                {
                    return cachedAfterLock;
                }

                var entity = await factory.Invoke().ConfigureAwait(false);

                // Store errors are logged inside the call and not rethrown, so the fresh entity is
                // still returned.
                await StoreUnhashedCacheAsync(serviceProvider, cacheKey, entity, redisExpiry, disableCacheCondition, cancellationToken).ConfigureAwait(false);
                return entity;
            }
            catch (Exception ex)
            {
                var logger = serviceProvider.GetRequiredService<ILoggerFactory>().CreateLogger(nameof(CacheExtensions));
                CacheExtensionsLog.DistributedCacheError(logger, ex);

                // Cache read and store errors are handled inside their own calls, so this is the
                // factory's own error; it reaches the caller and the factory is not run again.
                throw;
            }
            finally
            {
                gate.Release();
                // After Release, a count of 1 means no other caller holds this gate. The gate is
                // removed only if it is still the one mapped to this key; a caller that fetched it
                // just before removal still works on the old instance.
                if (gate.CurrentCount == 1)
                {
                    UnhashedGates.TryRemove(new KeyValuePair<string, SemaphoreSlim>(cacheKey, gate));
                }
            }
        }

        /// <summary>
        /// Executes the async method of type TEntity and stores item into cache without returning
        /// </summary>
        /// <param name="serviceProvider">ServiceProvider</param>
        /// <param name="cacheKey">Key to store or return from cache</param>
        /// <param name="factory">Async factory method of type TEntity to execute</param>
        /// <param name="redisExpiry">Redis expiry TimeSpan (default: configuration key 'Cache:DefaultRedisLifeTimeInMinute')</param>
        /// <param name="disableCacheCondition">Optional callback which checks and returns true for not using cache at all</param>
        /// <param name="cancellationToken"></param>
        public static async Task StoreCacheAsync<TEntity>(IServiceProvider serviceProvider, string cacheKey, Func<Task<TEntity>> factory, TimeSpan? redisExpiry = null, Func<bool>? disableCacheCondition = null, CancellationToken cancellationToken = default)
            where TEntity : class
        {
            if (CheckCacheIsDisabled(serviceProvider, disableCacheCondition))
            {
                return;
            }

            var configuration = serviceProvider.GetRequiredService<IConfiguration>();
            try
            {
                var cache = serviceProvider.GetRequiredService<Microsoft.Extensions.Caching.Hybrid.HybridCache>();
                var result = await factory.Invoke().ConfigureAwait(false);
                await cache.SetAsync(
                    cacheKey,
                    result,
                    new HybridCacheEntryOptions
                    {
                        Expiration = redisExpiry ?? TimeSpan.FromMinutes(configuration.GetValue<int>("Cache:DefaultRedisLifeTimeInMinute", 1440)),
                        Flags = HybridCacheEntryFlags.DisableLocalCache
                    },
                    cancellationToken: cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                var logger = serviceProvider.GetRequiredService<ILoggerFactory>().CreateLogger(nameof(CacheExtensions));
                CacheExtensionsLog.DistributedCacheError(logger, ex);
            }
        }

        /// <summary>
        /// Stores the given item of type TEntity (No Hybrid) into cache
        /// </summary>
        /// <param name="serviceProvider">ServiceProvider</param>
        /// <param name="cacheKey">Key to store or return from cache</param>
        /// <param name="entity">Entity of type TEntity to store</param>
        /// <param name="redisExpiry">Redis expiry TimeSpan (default: configuration key 'Cache:DefaultRedisLifeTimeInMinute')</param>
        /// <param name="disableCacheCondition">Optional callback which checks and returns true for not using cache at all</param>
        /// <param name="cancellationToken"></param>
        private static async Task StoreUnhashedCacheAsync<TEntity>(IServiceProvider serviceProvider, string cacheKey, TEntity entity, TimeSpan? redisExpiry = null, Func<bool>? disableCacheCondition = null, CancellationToken cancellationToken = default)
            where TEntity : class
        {
            if (CheckCacheIsDisabled(serviceProvider, disableCacheCondition))
            {
                return;
            }

            try
            {
                var connectionMultiplexer = serviceProvider.GetKeyedService<IConnectionMultiplexer>("CacheExtensions");
                if (connectionMultiplexer?.IsConnected ?? false)
                {
                    var database = connectionMultiplexer.GetDatabase();
                    var jsonValue = JsonConvert.SerializeObject(entity, PrivateResolver.JsonSerializerSettings);
                    var configuration = serviceProvider.GetRequiredService<IConfiguration>();
                    // WaitAsync stops waiting on cancellation but does not cancel the Redis
                    // command, which may still complete. Default expiry is 1440 minutes.
                    await database.StringSetAsync(cacheKey, jsonValue, redisExpiry ?? TimeSpan.FromMinutes(configuration.GetValue<int>("Cache:DefaultRedisLifeTimeInMinute", 1440))).WaitAsync(cancellationToken).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                var logger = serviceProvider.GetRequiredService<ILoggerFactory>().CreateLogger(nameof(CacheExtensions));
                CacheExtensionsLog.DistributedCacheUnhashedError(logger, ex);
            }
        }

        /// <summary>
        /// Executes the async method of type TEntity (No Hybrid) and stores item into cache
        /// </summary>
        /// <param name="serviceProvider">ServiceProvider</param>
        /// <param name="cacheKey">Key to store or return from cache</param>
        /// <param name="factory">Async factory method of type TEntity to execute</param>
        /// <param name="redisExpiry">Redis expiry TimeSpan (default: configuration key 'Cache:DefaultRedisLifeTimeInMinute')</param>
        /// <param name="disableCacheCondition">Optional callback which checks and returns true for not using cache at all</param>
        /// <param name="cancellationToken"></param>
        public static async Task StoreUnhashedCacheAsync<TEntity>(IServiceProvider serviceProvider, string cacheKey, Func<Task<TEntity>> factory, TimeSpan? redisExpiry = null, Func<bool>? disableCacheCondition = null, CancellationToken cancellationToken = default)
            where TEntity : class
        {
            // The factory is run here even when Redis is disconnected, and its result is then
            // dropped without an error.
            if (CheckCacheIsDisabled(serviceProvider, disableCacheCondition))
            {
                return;
            }

            var result = await factory.Invoke().ConfigureAwait(false);
            await StoreUnhashedCacheAsync(serviceProvider, cacheKey, result, redisExpiry, disableCacheCondition, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns generic type TEntity from Cache
        /// </summary>
        /// <param name="serviceProvider">ServiceProvider</param>
        /// <param name="cacheKey">Key to store or return from cache</param>
        /// <param name="disableCacheCondition">Optional callback which checks and returns true for not using cache at all</param>
        /// <param name="cancellationToken">Cancellation token</param>
        public static async Task<TEntity?> GetCacheAsync<TEntity>(IServiceProvider serviceProvider, string cacheKey, Func<bool>? disableCacheCondition = null, CancellationToken cancellationToken = default)
            where TEntity : class
        {
            if (CheckCacheIsDisabled(serviceProvider, disableCacheCondition))
            {
                return null;
            }

            try
            {
                var cache = serviceProvider.GetRequiredService<Microsoft.Extensions.Caching.Hybrid.HybridCache>();
                // Local read and write and the factory are disabled, so this reads from Redis only
                // and returns null on a miss or when the stored value is null.
                return await cache.GetOrCreateAsync<TEntity?>(
                        cacheKey,
                        NoOpFactory<TEntity?>,
                        new HybridCacheEntryOptions { Flags = HybridCacheEntryFlags.DisableLocalCacheRead | HybridCacheEntryFlags.DisableLocalCacheWrite | HybridCacheEntryFlags.DisableUnderlyingData },
                        cancellationToken: cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                var logger = serviceProvider.GetRequiredService<ILoggerFactory>().CreateLogger(nameof(CacheExtensions));
                CacheExtensionsLog.DistributedCacheError(logger, ex);
                return null;
            }
        }

        /// <summary>
        /// Get unhashed cache item with specified cache key
        /// </summary>
        /// <param name="serviceProvider">ServiceProvider</param>
        /// <param name="cacheKey">Key to store or return from cache</param>
        /// <param name="disableCacheCondition">Optional callback which checks and returns true for not using cache at all</param>
        /// <param name="cancellationToken"></param>
        public static async Task<TEntity?> GetUnhashedCacheAsync<TEntity>(IServiceProvider serviceProvider, string cacheKey, Func<bool>? disableCacheCondition = null, CancellationToken cancellationToken = default)
            where TEntity : class
        {
            // While disabled, or when not connected, this returns null, the same as a miss.
            if (!CheckCacheIsDisabled(serviceProvider, disableCacheCondition))
            {
                try
                {
                    var connectionMultiplexer = serviceProvider.GetKeyedService<IConnectionMultiplexer>("CacheExtensions");
                    if (connectionMultiplexer?.IsConnected ?? false)
                    {
                        var database = connectionMultiplexer.GetDatabase();
                        var jsonValue = await database.StringGetAsync(cacheKey).WaitAsync(cancellationToken).ConfigureAwait(false);
                        if (jsonValue.HasValue)
                        {
                            // Reads the same settings as the store path so the JSON round-trips. A
                            // value of "null" gives null.
                            return JsonConvert.DeserializeObject<TEntity>(jsonValue.ToString(), PrivateResolver.JsonSerializerSettings);
                        }
                    }
                }
                catch (Exception ex)
                {
                    var logger = serviceProvider.GetRequiredService<ILoggerFactory>().CreateLogger(nameof(CacheExtensions));
                    CacheExtensionsLog.DistributedCacheUnhashedError(logger, ex);
                }
            }
            return null;
        }

        /// <summary>
        /// Dedup guards for single keys and for joined key lists share one dictionary, so a
        /// single-key list and the lone key use the same entry.
        /// </summary>
        private static readonly ConcurrentDictionary<string, TimeSpan> Invalidating = new();
        /// <summary>
        /// Per-key locks for GetOrStoreUnhashedCacheAsync. They are removed once no caller holds
        /// them.
        /// </summary>
        private static readonly ConcurrentDictionary<string, SemaphoreSlim> UnhashedGates = new();

        /// <summary>
        /// Invalidate Distributed/Redis cache item with specified cache key
        /// </summary>
        /// <param name="serviceProvider">ServiceProvider</param>
        /// <param name="cacheKey">Key to invalidate</param>
        /// <param name="disableCacheCondition">Optional callback which checks and returns true for not using cache at all</param>
        /// <param name="cancellationToken">Cancellation token</param>
        public static async Task InvalidateCacheItemAsync(IServiceProvider serviceProvider, string cacheKey, Func<bool>? disableCacheCondition = null, CancellationToken cancellationToken = default)
        {
            if (CheckCacheIsDisabled(serviceProvider, disableCacheCondition))
            {
                return;
            }

            // While another removal of this key is running, the call returns silently without
            // removing it again.
            if (!Invalidating.TryGetValue(cacheKey, out _) && Invalidating.TryAdd(cacheKey, DateTimeOffset.UtcNow.TimeOfDay))
            {
                try
                {
                    // RemoveAsync on HybridCache clears the key in memory and in Redis, including
                    // raw Unhashed keys of the same name.
                    await serviceProvider.GetRequiredService<Microsoft.Extensions.Caching.Hybrid.HybridCache>().RemoveAsync(cacheKey, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    var logger = serviceProvider.GetRequiredService<ILoggerFactory>().CreateLogger(nameof(CacheExtensions));
                    CacheExtensionsLog.DistributedCacheError(logger, ex);
                }
                finally
                {
                    Invalidating.TryRemove(cacheKey, out _);
                }
            }
        }

        /// <summary>
        /// Invalidate Distributed/Redis cache items with specified cache key
        /// </summary>
        /// <param name="serviceProvider">ServiceProvider</param>
        /// <param name="cacheKeys">Keys to invalidate</param>
        /// <param name="disableCacheCondition">Optional callback which checks and returns true for not using cache at all</param>
        /// <param name="cancellationToken"></param>
        public static async Task InvalidateCacheAsync(IServiceProvider serviceProvider, IEnumerable<string> cacheKeys, Func<bool>? disableCacheCondition = null, CancellationToken cancellationToken = default)
        {
            if (CheckCacheIsDisabled(serviceProvider, disableCacheCondition))
            {
                return;
            }

            var keys = cacheKeys as string[] ?? cacheKeys.ToArray();
            var stringBuilder = new StringBuilder();
            stringBuilder.AppendJoin(',', keys);
            var cacheKey = stringBuilder.ToString();
            // The guard key is the comma-joined list, so only an identical list in the same order
            // is deduplicated. An empty list still calls RemoveAsync.
            if (!Invalidating.TryGetValue(cacheKey, out _) && Invalidating.TryAdd(cacheKey, DateTimeOffset.UtcNow.TimeOfDay))
            {
                try
                {
                    await serviceProvider.GetRequiredService<Microsoft.Extensions.Caching.Hybrid.HybridCache>().RemoveAsync(keys, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    var logger = serviceProvider.GetRequiredService<ILoggerFactory>().CreateLogger(nameof(CacheExtensions));
                    CacheExtensionsLog.DistributedCacheError(logger, ex);
                }
                finally
                {
                    Invalidating.TryRemove(cacheKey, out _);
                }
            }
        }

        /// <summary>
        /// Invalidate Distributed/Redis cache items with specified cache search pattern
        /// </summary>
        /// <param name="serviceProvider">ServiceProvider</param>
        /// <param name="pattern">Cache key or search pattern to invalidate (`*` can be used as pattern fo key)</param>
        /// <param name="disableCacheCondition">Optional callback which checks and returns true for not using cache at all</param>
        /// <param name="cancellationToken">Cancellation token</param>
        public static async Task InvalidateCacheByPatternAsync(IServiceProvider serviceProvider, string pattern, Func<bool>? disableCacheCondition = null, CancellationToken cancellationToken = default)
        {
            if (CheckCacheIsDisabled(serviceProvider, disableCacheCondition))
            {
                return;
            }
            ArgumentException.ThrowIfNullOrWhiteSpace(pattern);

            // Perform multiple iterations until all keys are invalidated (because (originally) Invalidate returns only up to 1000 records)
            var count = 0;
            // Capped at five rounds. Each round searches again and deletes what it finds, so this
            // stops early once the search returns nothing. Keys that reappear faster than they are
            // deleted are never fully cleared.
            while (count < 5)
            {
                // SearchKeys returns an empty list while Redis is disabled or not connected, so
                // the loop ends at once.
                var keysToInvalidate = await CacheExtensions.SearchKeys(serviceProvider, pattern, cancellationToken: cancellationToken).ConfigureAwait(false);
                if (keysToInvalidate.Count <= 0)
                {
                    break;
                }

                // disableCacheCondition is not passed on, so the inner check uses the
                // configuration setting even when the caller supplied a condition.
                await InvalidateCacheAsync(serviceProvider, keysToInvalidate, cancellationToken: cancellationToken).ConfigureAwait(false);
                count++;
            }
        }

        /// <summary>
        /// Invalidate Distributed/Redis cache items for entity with optional postfix params
        /// </summary>
        /// <param name="serviceProvider">ServiceProvider</param>
        /// <param name="prefix">Prefix to delete cache items</param>
        /// <param name="disableCacheCondition">Optional callback which checks and returns true for not using cache at all</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <param name="postfixParams">postfixParams to build pattern & key</param>
        public static async Task InvalidateCacheAsync<TEntity>(IServiceProvider serviceProvider, string prefix, Func<bool>? disableCacheCondition = null, CancellationToken cancellationToken = default, params object[] postfixParams)
            where TEntity : class
        {
            // Search patterns from this method always end in '*', so keys with further postfixes
            // are removed too.
            var search = GetSearchPattern<TEntity>(prefix, postfixParams);
            await InvalidateCacheByPatternAsync(serviceProvider, search, disableCacheCondition, cancellationToken).ConfigureAwait(false);
        }
    }
}
