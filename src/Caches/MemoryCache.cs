using Microsoft.Extensions.Caching.Hybrid;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Text.RegularExpressions;

namespace OBSAVIK.Caches;

public static partial class CacheExtensions
{
    /// <summary>
    /// Provides in-memory cache helpers for building keys and getting or storing entities.
    /// </summary>
    public static class MemoryCache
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
            // The segment is "memory", so these keys never collide with distributed or hybrid keys
            // for the same entity.
            return CacheExtensions.GetCacheKey(entityType, Memory, prefix, postfixParams);
        }

        /// <summary>
        /// Returns cache key for the specified entity type and postfix parameters.
        /// </summary>
        /// <param name="prefix">Cache key prefix</param>
        /// <param name="postfixParams">Optional postfix parameters</param>
        /// <returns>Cache key for the specified entity</returns>
        public static string GetCacheKey<TEntity>(string prefix, params object[] postfixParams)
        {
            return CacheExtensions.GetCacheKey<TEntity>(Memory, prefix, postfixParams);
        }

        /// <summary>
        /// Returns cache key for the specified entity type and postfix parameters.
        /// </summary>
        /// <param name="entityType">Entity type</param>
        /// <param name="postfixParams">Optional postfix parameters</param>
        /// <returns>Cache key for the specified entity</returns>
        public static string GetEntityCacheKey(Type entityType, params object[] postfixParams)
        {
            // Entity is passed as the prefix, so the key reads
            // "...memory:entityCache:entity-Name...".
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
        /// Executes the async method of type TEntity and stores item into cache, then return item
        /// </summary>
        /// <param name="serviceProvider">ServiceProvider</param>
        /// <param name="cacheKey">Key to store or return from cache</param>
        /// <param name="factory">Async factory method of type TEntity to execute</param>
        /// <param name="memoryExpiry">Memory expiry TimeSpan (default: configuration key 'Cache:DefaultMemoryLifeTimeInMinute')</param>
        /// <param name="disableCacheCondition">Optional callback which checks and returns true for not using cache at all</param>
        /// <param name="cancellationToken"></param>
        public static async Task<TEntity> GetOrStoreCacheAsync<TEntity>(IServiceProvider serviceProvider, string cacheKey, Func<Task<TEntity>> factory, TimeSpan? memoryExpiry = null, Func<bool>? disableCacheCondition = null, CancellationToken cancellationToken = default)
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
                // DisableDistributedCache keeps this entry in process memory only. Concurrent
                // callers for the same key share a single factory call.
                var result = await cache.GetOrCreateAsync(
                    cacheKey,
                    factoryCall.RunAsync,
                    new HybridCacheEntryOptions
                    {
                        LocalCacheExpiration = memoryExpiry ?? TimeSpan.FromMinutes(configuration.GetValue<int>("Cache:DefaultMemoryLifeTimeInMinute", 60)),
                        Flags = HybridCacheEntryFlags.DisableDistributedCache
                    },
                    cancellationToken: cancellationToken).ConfigureAwait(false);

                // Records the key so a later pattern invalidation can find it, because the
                // in-memory cache cannot be listed.
                TrackedKeys.TryAdd(cacheKey, 0);
                return result;
            }
            catch (Exception ex) when (!factoryCall.Failed && !cancellationToken.IsCancellationRequested)
            {
                var logger = serviceProvider.GetRequiredService<ILoggerFactory>().CreateLogger(nameof(CacheExtensions));
                CacheExtensionsLog.MemoryCacheError(logger, ex);

                // On a cache failure the factory runs again; a failed factory or a cancelled call
                // is not retried.
                return await factory.Invoke().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Executes the async method of type TEntity and stores item into cache
        /// </summary>
        /// <param name="serviceProvider">ServiceProvider</param>
        /// <param name="cacheKey">Key to store or return from cache</param>
        /// <param name="factory">Async factory method of type TEntity to execute</param>
        /// <param name="memoryExpiry">Memory expiry TimeSpan (default: configuration key 'Cache:DefaultMemoryLifeTimeInMinute')</param>
        /// <param name="disableCacheCondition">Optional callback which checks and returns true for not using cache at all</param>
        /// <param name="cancellationToken"></param>
        public static async Task StoreCacheAsync<TEntity>(IServiceProvider serviceProvider, string cacheKey, Func<Task<TEntity>> factory, TimeSpan? memoryExpiry = null, Func<bool>? disableCacheCondition = null, CancellationToken cancellationToken = default)
            where TEntity : class
        {
            if (CheckCacheIsDisabled(serviceProvider, disableCacheCondition))
            {
                // While caching is disabled the factory is not run at all.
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
                        Flags = HybridCacheEntryFlags.DisableDistributedCache
                    },
                    cancellationToken: cancellationToken).ConfigureAwait(false);

                // Not reached when the factory or SetAsync throws, so the key is not tracked
                // unless it was stored.
                TrackedKeys.TryAdd(cacheKey, 0);
            }
            catch (Exception ex)
            {
                var logger = serviceProvider.GetRequiredService<ILoggerFactory>().CreateLogger(nameof(CacheExtensions));
                CacheExtensionsLog.MemoryCacheError(logger, ex);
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
            if (CheckCacheIsDisabled(serviceProvider, disableCacheCondition))
            {
                return null;
            }

            try
            {
                var cache = serviceProvider.GetRequiredService<Microsoft.Extensions.Caching.Hybrid.HybridCache>();
                // Distributed read and write and the factory are all disabled, so this looks only
                // in memory and returns null on a miss.
                return await cache.GetOrCreateAsync<TEntity?>(
                        cacheKey,
                        NoOpFactory<TEntity?>,
                        new HybridCacheEntryOptions { Flags = HybridCacheEntryFlags.DisableDistributedCacheRead | HybridCacheEntryFlags.DisableDistributedCacheWrite | HybridCacheEntryFlags.DisableUnderlyingData },
                        cancellationToken: cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                var logger = serviceProvider.GetRequiredService<ILoggerFactory>().CreateLogger(nameof(CacheExtensions));
                CacheExtensionsLog.MemoryCacheError(logger, ex);
                return null;
            }
        }

        /// <summary>
        /// Keys currently being removed. Only presence matters; the stored time of day is never
        /// read.
        /// </summary>
        private static readonly ConcurrentDictionary<string, TimeSpan> Invalidating = new();
        /// <summary>
        /// Only keys stored through this class are tracked. Entries the cache evicts by expiry stay
        /// here until they are invalidated.
        /// </summary>
        private static readonly ConcurrentDictionary<string, byte> TrackedKeys = new();
        /// <summary>
        /// Compiled regexes are cached per pattern string, so the cache grows with every distinct
        /// pattern used.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Regex> CompiledGlobPatterns = new(StringComparer.Ordinal);
        /// <summary>
        /// A bounded match time. A timed-out match counts as no match.
        /// </summary>
        private static readonly TimeSpan RegexMatchTimeout = TimeSpan.FromMilliseconds(250);

        /// <summary>
        /// Invalidate memory cache item with specified cache key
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

            // While one removal of this key is in progress, other calls for the same key do
            // nothing and log that they were dropped. Because the check and the add are separate
            // steps, only TryAdd decides which call proceeds.
            if (!Invalidating.TryGetValue(cacheKey, out _) && Invalidating.TryAdd(cacheKey, DateTimeOffset.UtcNow.TimeOfDay))
            {
                try
                {
                    await serviceProvider.GetRequiredService<Microsoft.Extensions.Caching.Hybrid.HybridCache>().RemoveAsync(cacheKey, cancellationToken).ConfigureAwait(false);
                    // The key is untracked only after a successful removal; on failure it stays
                    // tracked.
                    TrackedKeys.TryRemove(cacheKey, out _);
                }
                catch (Exception ex)
                {
                    var logger = serviceProvider.GetRequiredService<ILoggerFactory>().CreateLogger(nameof(CacheExtensions));
                    CacheExtensionsLog.MemoryCacheError(logger, ex);
                }
                finally
                {
                    Invalidating.TryRemove(cacheKey, out _);
                }
            }
            else
            {
                var logger = serviceProvider.GetRequiredService<ILoggerFactory>().CreateLogger(nameof(CacheExtensions));
                CacheExtensionsLog.ConcurrentInvalidationDropped(logger, cacheKey);
            }
        }

        /// <summary>
        /// Invalidate memory cache items with specified cache search pattern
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

            // Takes a snapshot as a list, because InvalidateCacheItemAsync removes entries from
            // TrackedKeys while the loop runs.
            var keysToInvalidate = TrackedKeys.Keys
                .Where(key => MatchesGlobPattern(key, pattern))
                .ToList();

            foreach (var key in keysToInvalidate)
            {
                await InvalidateCacheItemAsync(serviceProvider, key, disableCacheCondition, cancellationToken).ConfigureAwait(false);
            }
        }

        private static bool MatchesGlobPattern(string value, string pattern)
        {
            // Shortcuts that avoid regex work: "*" matches everything, and a pattern with no
            // wildcards needs an exact ordinal match.
            if (pattern == "*")
            {
                return true;
            }

            if (!pattern.Contains('*') && !pattern.Contains('?'))
            {
                return string.Equals(value, pattern, StringComparison.Ordinal);
            }

            var regex = CompiledGlobPatterns.GetOrAdd(pattern, static p =>
            {
                // The pattern is escaped first, so only '*' (any run of characters) and '?' (one
                // character) act as wildcards. The anchors make the whole key match, not a
                // substring.
                var regexPattern = Regex.Escape(p)
                    .Replace("\\*", ".*")
                    .Replace("\\?", ".");
                return new Regex("^" + regexPattern + "$", RegexOptions.Compiled | RegexOptions.CultureInvariant, RegexMatchTimeout);
            });

            try
            {
                return regex.IsMatch(value);
            }
            catch (RegexMatchTimeoutException)
            {
                return false;
            }
        }
    }
}
