using Microsoft.Extensions.Caching.Hybrid;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Text;

namespace OBSAVIK.Caches;

public static partial class CacheExtensions
{
    /// <summary>
    /// Provides hybrid cache helpers combining memory and distributed cache backends.
    /// </summary>
    public static class HybridCache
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
            // The segment is "hybrid", so these keys are kept apart from the memory-only and
            // distributed-only helpers.
            return CacheExtensions.GetCacheKey(entityType, Hybrid, prefix, postfixParams);
        }

        /// <summary>
        /// Returns cache key for the specified entity type and postfix parameters.
        /// </summary>
        /// <param name="prefix">Cache key prefix</param>
        /// <param name="postfixParams">Optional postfix parameters</param>
        /// <returns>Cache key for the specified entity</returns>
        public static string GetCacheKey<TEntity>(string prefix, params object[] postfixParams)
        {
            return CacheExtensions.GetCacheKey<TEntity>(Hybrid, prefix, postfixParams);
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
            return CacheExtensions.GetSearchPattern(Hybrid, prefix, entityTypeName, postfixParams);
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
            return CacheExtensions.GetSearchPattern<TEntity>(Hybrid, prefix, postfixParams);
        }

        /// <summary>
        /// Returns cache search pattern for specified entity type, using given prefix and postfix parameters.
        /// </summary>
        /// <param name="postfixParams">Optional postfix parameters</param>
        /// <returns>Cache key for the specified entity</returns>
        public static string GetEntitySearchPattern<TEntity>(params object[] postfixParams)
            where TEntity : class
        {
            // Example for type Order: "obsavik.iq;hybrid:entityCache:entity-Order*".
            return CacheExtensions.GetSearchPattern<TEntity>(Hybrid, Entity, postfixParams);
        }

        /// <summary>
        /// Executes the async method of type TEntity and stores item into cache, then return item
        /// </summary>
        /// <param name="serviceProvider">ServiceProvider</param>
        /// <param name="cacheKey">Key to store or return from cache</param>
        /// <param name="factory">Async factory method of type TEntity to execute</param>
        /// <param name="memoryExpiry">Memory expiry TimeSpan (default: configuration key 'Cache:DefaultMemoryLifeTimeInMinute')</param>
        /// <param name="redisExpiry">Redis expiry TimeSpan (default: configuration key 'Cache:DefaultRedisLifeTimeInMinute')</param>
        /// <param name="disableCacheCondition">Optional callback which checks and returns true for not using cache at all</param>
        /// <param name="cancellationToken"></param>
        public static async Task<TEntity> GetOrStoreCacheAsync<TEntity>(IServiceProvider serviceProvider, string cacheKey, Func<Task<TEntity>> factory, TimeSpan? memoryExpiry = null, TimeSpan? redisExpiry = null, Func<bool>? disableCacheCondition = null, CancellationToken cancellationToken = default)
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
                // Both tiers are used: memory for memoryExpiry (default 60 minutes) and Redis for
                // redisExpiry (default 1440 minutes). A memory hit never reaches Redis.
                return await cache.GetOrCreateAsync(
                    cacheKey,
                    factoryCall.RunAsync,
                    new HybridCacheEntryOptions
                    {
                        LocalCacheExpiration = memoryExpiry ?? TimeSpan.FromMinutes(configuration.GetValue<int>("Cache:DefaultMemoryLifeTimeInMinute", 60)),
                        Expiration = redisExpiry ?? TimeSpan.FromMinutes(configuration.GetValue<int>("Cache:DefaultRedisLifeTimeInMinute", 1440))
                    },
                    cancellationToken: cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (!factoryCall.Failed && !cancellationToken.IsCancellationRequested)
            {
                var logger = serviceProvider.GetRequiredService<ILoggerFactory>().CreateLogger(nameof(CacheExtensions));
                CacheExtensionsLog.HybridCacheError(logger, ex);

                return await factory.Invoke().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Executes the async method of type TEntity and stores item into cache without returning
        /// </summary>
        /// <param name="serviceProvider">ServiceProvider</param>
        /// <param name="cacheKey">Key to store or return from cache</param>
        /// <param name="factory">Async factory method of type TEntity to execute</param>
        /// <param name="memoryExpiry">Memory expiry TimeSpan (default: configuration key 'Cache:DefaultMemoryLifeTimeInMinute')</param>
        /// <param name="redisExpiry">Redis expiry TimeSpan (default: configuration key 'Cache:DefaultRedisLifeTimeInMinute')</param>
        /// <param name="disableCacheCondition">Optional callback which checks and returns true for not using cache at all</param>
        /// <param name="cancellationToken"></param>
        public static async Task StoreCacheAsync<TEntity>(IServiceProvider serviceProvider, string cacheKey, Func<Task<TEntity>> factory, TimeSpan? memoryExpiry = null, TimeSpan? redisExpiry = null, Func<bool>? disableCacheCondition = null, CancellationToken cancellationToken = default)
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
                        LocalCacheExpiration = memoryExpiry ?? TimeSpan.FromMinutes(configuration.GetValue<int>("Cache:DefaultMemoryLifeTimeInMinute", 60)),
                        Expiration = redisExpiry ?? TimeSpan.FromMinutes(configuration.GetValue<int>("Cache:DefaultRedisLifeTimeInMinute", 1440))
                    },
                    cancellationToken: cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                var logger = serviceProvider.GetRequiredService<ILoggerFactory>().CreateLogger(nameof(CacheExtensions));
                CacheExtensionsLog.HybridCacheError(logger, ex);
            }
        }

        /// <summary>
        /// Returns item of type TEntity from Cache
        /// </summary>
        /// <param name="serviceProvider">ServiceProvider</param>
        /// <param name="cacheKey">Key to store or return from cache</param>
        /// <param name="disableCacheCondition">Optional callback which checks and returns true for not using cache at all</param>
        /// <param name="cancellationToken"></param>
        public static async Task<TEntity?> GetCacheAsync<TEntity>(IServiceProvider serviceProvider, string cacheKey, Func<bool>? disableCacheCondition = null, CancellationToken cancellationToken = default)
            where TEntity : class
        {
            TEntity? entity = null;
            if (!CheckCacheIsDisabled(serviceProvider, disableCacheCondition))
            {
                try
                {
                    var cache = serviceProvider.GetRequiredService<Microsoft.Extensions.Caching.Hybrid.HybridCache>();
                    entity = await cache.GetOrCreateAsync<TEntity?>(
                            cacheKey,
                            NoOpFactory<TEntity?>,
                            new HybridCacheEntryOptions { Flags = HybridCacheEntryFlags.DisableUnderlyingData },
                            cancellationToken: cancellationToken)
                        .ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    var logger = serviceProvider.GetRequiredService<ILoggerFactory>().CreateLogger(nameof(CacheExtensions));
                    CacheExtensionsLog.HybridCacheError(logger, ex);
                }
            }
            return entity;
        }

        private static readonly ConcurrentDictionary<string, TimeSpan> Invalidating = new();

        /// <summary>
        /// Invalidate Hybrid Memory/Redis cache item with specified cache key
        /// </summary>
        /// <param name="serviceProvider">ServiceProvider</param>
        /// <param name="cacheKey">Key to invalidate</param>
        /// <param name="disableCacheCondition">Optional callback which checks and returns true for not using cache at all</param>
        /// <param name="cancellationToken"></param>
        public static async Task InvalidateCacheItemAsync(IServiceProvider serviceProvider, string cacheKey, Func<bool>? disableCacheCondition = null, CancellationToken cancellationToken = default)
        {
            if (CheckCacheIsDisabled(serviceProvider, disableCacheCondition))
            {
                return;
            }

            // Same single-flight guard as the other tiers. A concurrent call for the same key
            // returns without removing anything.
            if (!Invalidating.TryGetValue(cacheKey, out _) && Invalidating.TryAdd(cacheKey, DateTimeOffset.UtcNow.TimeOfDay))
            {
                try
                {
                    // Clears both memory and Redis for this key in the current process. Other
                    // processes keep their in-memory copies unless HybridCache tag or backplane
                    // handling covers them.
                    await serviceProvider.GetRequiredService<Microsoft.Extensions.Caching.Hybrid.HybridCache>().RemoveAsync(cacheKey, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    var logger = serviceProvider.GetRequiredService<ILoggerFactory>().CreateLogger(nameof(CacheExtensions));
                    CacheExtensionsLog.HybridCacheError(logger, ex);
                }
                finally
                {
                    Invalidating.TryRemove(cacheKey, out _);
                }
            }
        }

        /// <summary>
        /// Invalidate Hybrid Memory/Redis cache items with specified cache keys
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
            if (!Invalidating.TryGetValue(cacheKey, out _) && Invalidating.TryAdd(cacheKey, DateTimeOffset.UtcNow.TimeOfDay))
            {
                try
                {
                    await serviceProvider.GetRequiredService<Microsoft.Extensions.Caching.Hybrid.HybridCache>().RemoveAsync(keys, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    var logger = serviceProvider.GetRequiredService<ILoggerFactory>().CreateLogger(nameof(CacheExtensions));
                    CacheExtensionsLog.HybridCacheError(logger, ex);
                }
                finally
                {
                    Invalidating.TryRemove(cacheKey, out _);
                }
            }
        }

        /// <summary>
        /// Invalidate Hybrid Memory/Redis cache items with specified cache search pattern
        /// </summary>
        /// <param name="serviceProvider">ServiceProvider</param>
        /// <param name="pattern">Cache key or search pattern to invalidate (`*` can be used as pattern fo key)</param>
        /// <param name="disableCacheCondition">Optional callback which checks and returns true for not using cache at all</param>
        /// <param name="cancellationToken"></param>
        public static async Task InvalidateCacheByPatternAsync(IServiceProvider serviceProvider, string pattern, Func<bool>? disableCacheCondition = null, CancellationToken cancellationToken = default)
        {
            if (CheckCacheIsDisabled(serviceProvider, disableCacheCondition))
            {
                return;
            }
            ArgumentException.ThrowIfNullOrWhiteSpace(pattern);

            // Perform multiple iterations until all keys are invalidated (because (originally) Invalidate returns only up to 1000 records)
            var count = 0;
            while (count < 5)
            {
                // Keys are found only through Redis; entries that exist only in memory are not
                // found by pattern here.
                var keysToInvalidate = await CacheExtensions.SearchKeys(serviceProvider, pattern, cancellationToken: cancellationToken).ConfigureAwait(false);
                if (keysToInvalidate.Count <= 0)
                {
                    break;
                }

                // Unlike the distributed variant, the caller's condition is passed on to this
                // inner call.
                await InvalidateCacheAsync(serviceProvider, keysToInvalidate, disableCacheCondition, cancellationToken).ConfigureAwait(false);
                count++;
            }
        }

        /// <summary>
        /// Invalidate Hybrid Memory/Redis cache items for entity with optional postfix params
        /// </summary>
        /// <param name="serviceProvider">ServiceProvider</param>
        /// <param name="prefix">Prefix to delete cache items</param>
        /// <param name="disableCacheCondition">Optional callback which checks and returns true for not using cache at all</param>
        /// <param name="cancellationToken"></param>
        /// <param name="postfixParams">postfixParams to build pattern & key</param>
        public static async Task InvalidateCacheAsync<TEntity>(IServiceProvider serviceProvider, string prefix, Func<bool>? disableCacheCondition = null, CancellationToken cancellationToken = default, params object[] postfixParams)
            where TEntity : class
        {
            // The pattern uses the "hybrid" segment, so it matches only keys built by this class's
            // key helpers.
            var search = GetSearchPattern<TEntity>(prefix, postfixParams);
            await InvalidateCacheByPatternAsync(serviceProvider, search, disableCacheCondition, cancellationToken).ConfigureAwait(false);
        }
    }
}
