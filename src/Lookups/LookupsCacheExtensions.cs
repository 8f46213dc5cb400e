/*
 * Serves paged lookups for an entity type through a data manager, and can cache each page in
 * either the hybrid or the distributed cache, chosen by configuration. GetLookupCacheAsync builds
 * every page through one local callback, so the cached and uncached paths produce the same result.
 * InvalidateLookupCacheAsync clears all pages of an entity type from whichever cache the same
 * switch selects.
 */
using System.Linq.Expressions;
using static OBSAVIK.Caches.CacheExtensions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace OBSAVIK.Lookups;

public static class LookupsCacheExtensions
{
    private const string LookupCache = "lookupCache";

    public static IServiceCollection RegisterLookupsCache<TEntity, TLookupDataManager>(this IServiceCollection services)
        where TEntity : class
        where TLookupDataManager : class, ILookupDataManager<TEntity>
    {
        // Both registrations are scoped and separate, so resolving the concrete type and the
        // interface in one scope gives two instances.
        services.AddScoped<TLookupDataManager>();
        services.AddScoped<ILookupDataManager<TEntity>, TLookupDataManager>();
        return services;
    }

    public static async Task<LookupResponseDto<TEntity>> GetLookupCacheAsync<TEntity>(
        IServiceProvider serviceProvider,
        ILookupRequestDto lookupRequest,
        Expression<Func<TEntity, bool>>? filterPredicate = null,
        TimeSpan? memoryExpiry = default,
        TimeSpan? redisExpiry = default,
        CancellationToken cancellationToken = default)
       where TEntity : class
    {
        // Called directly when caching is off, or by the cache on a miss. The predicate is passed
        // only when Filter has text; otherwise null is passed in its place.
        async Task<LookupResponseDto<TEntity>> LookupCallback()
        {
            var lookupDataManager = serviceProvider.GetRequiredService<ILookupDataManager<TEntity>>();

            var (totalCount, items) =
                await lookupDataManager.LookupAsync(
                    lookupRequest.SkipCount,
                    lookupRequest.MaxResultCount,
                    !string.IsNullOrWhiteSpace(lookupRequest.Filter) ? filterPredicate : null,
                    cancellationToken);

            return new LookupResponseDto<TEntity>
            {
                TotalCount = totalCount,
                Items = items
            };
        }

        var configuration = serviceProvider.GetRequiredService<IConfiguration>();

        if (!configuration.GetValue("Cache:Lookups:IsCacheEnabled", false))
        {
            return await LookupCallback();
        }

        if (!string.IsNullOrWhiteSpace(lookupRequest.Filter))
        {
            // The check is made only on the cached path; with caching off, no such check runs.
            ArgumentNullException.ThrowIfNull(filterPredicate);
        }

        // Paging values not on steps of ten are reset, not rounded, which limits the number of
        // distinct cache keys; the caller's request object is changed in place. For example,
        // SkipCount 25 or -10 becomes 0, and MaxResultCount 15 or 0 becomes 10, while 20 and 30
        // are kept.
        if (
            lookupRequest.SkipCount % 10 != 0
            || lookupRequest.SkipCount < 0
            )
        {
            lookupRequest.SkipCount = 0;
        }

        if (
            lookupRequest.MaxResultCount % 10 != 0
            || lookupRequest.MaxResultCount < 10
            )
        {
            lookupRequest.MaxResultCount = 10;
        }

        // The key holds the Filter text, not the predicate. A later call with the same text and
        // page gets the page cached for the first call's predicate. A null Filter uses NoFilter.
        var cacheKey =
            HybridCache.GetCacheKey<TEntity>(
                    LookupCache,
                    lookupRequest.Filter ?? "NoFilter",
                    lookupRequest.SkipCount,
                    lookupRequest.MaxResultCount);

        if (configuration.GetValue("Cache:Lookups:IsHybridCacheEnable", false))
        {
            // Defaults are 60 minutes in memory and 1440 minutes in the distributed cache, unless
            // the caller passes expiries.
            return await HybridCache.GetOrStoreCacheAsync(
                serviceProvider,
                cacheKey,
                LookupCallback,
                memoryExpiry ?? TimeSpan.FromMinutes(configuration.GetValue("Cache:Lookups:MemoryLifeTimeInMinute", 60)),
                redisExpiry ?? TimeSpan.FromMinutes(configuration.GetValue("Cache:Lookups:RedisLifeTimeInMinute", 1440)),
                () => false,
                cancellationToken);
        }

        return await DistributedCache.GetOrStoreCacheAsync(
            serviceProvider,
            cacheKey,
            LookupCallback,
            redisExpiry ?? TimeSpan.FromMinutes(configuration.GetValue("Cache:Lookups:RedisLifeTimeInMinute", 1440)),
            () => false,
            cancellationToken);
    }

    /// <summary>
    /// Does nothing when caching is off, since the read path then stores no pages.
    /// </summary>
    public static Task InvalidateLookupCacheAsync<TEntity>(
        IServiceProvider serviceProvider,
        CancellationToken cancellationToken = default)
        where TEntity : class
    {
        var configuration = serviceProvider.GetRequiredService<IConfiguration>();

        if (!configuration.GetValue("Cache:Lookups:IsCacheEnabled", false))
        {
            return Task.CompletedTask;
        }

        // This must read the same switch as the read path, or pages stored in one cache would be
        // left behind in the other. Both paths key their pages with HybridCache.GetCacheKey, so
        // both search with its pattern.
        return configuration.GetValue("Cache:Lookups:IsHybridCacheEnable", false)
            ? HybridCache.InvalidateCacheByPatternAsync(
                   serviceProvider,
                   HybridCache.GetSearchPattern<TEntity>(
                   LookupCache),
                   cancellationToken: cancellationToken)
            : DistributedCache.InvalidateCacheByPatternAsync(
                   serviceProvider,
                   HybridCache.GetSearchPattern<TEntity>(
                       LookupCache),
                   cancellationToken: cancellationToken);
    }
}
