/*
 * Counts requests per email address in the distributed cache and locks the address out once the
 * count within a fixed window passes a configured maximum. HandleEmailAddressRequestCountAsync
 * first calls CheckEmailAddressLockedOutAsync, which throws a Forbidden HttpRequestException while
 * a lockout entry exists, and then updates the counter. Counter and lockout use two keys for the
 * same address. Passing the limit writes the lockout, deletes the counter and throws, so counting
 * restarts from zero after the lockout expires.
 */
using System.Net;
using static OBSAVIK.Caches.CacheExtensions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace OBSAVIK.Identity;

public class EmailAddressRequestCountDto
{
    public required string EmailAddress { set; get; }
    public DateTimeOffset FirstRequest { set; get; }
    public int Count { set; get; }
}

public static class IdentityCacheExtensions
{
    private const string LockoutKeySuffix = "lockedOut";

    private static string GetLockoutCacheKey(string emailAddress)
        => DistributedCache.GetIdentityUserCacheKey<EmailAddressRequestCountDto>(emailAddress, LockoutKeySuffix);

    public static async Task CheckEmailAddressLockedOutAsync(
        IServiceProvider serviceProvider,
        string emailAddress,
        CancellationToken cancellationToken = default)
    {
        var lockoutKey = GetLockoutCacheKey(emailAddress);

        var cachedRequestCount = await DistributedCache.GetCacheAsync<EmailAddressRequestCountDto>(
            serviceProvider,
            lockoutKey,
            cancellationToken: cancellationToken);

        if (cachedRequestCount is not null)
        {
            throw new HttpRequestException(
                $"Account has been locked after {cachedRequestCount.Count - 1} attempts. Please try again later.",
                null,
                HttpStatusCode.Forbidden);
        }
    }

    private static readonly TimeSpan MinimumCacheDuration = TimeSpan.FromSeconds(5);

    public static async Task HandleEmailAddressRequestCountAsync(
        IServiceProvider serviceProvider,
        string emailAddress,
        TimeSpan? redisExpiry = default,
        CancellationToken cancellationToken = default)
    {
        // Runs before the enable switch, so an existing lockout still blocks the address even when
        // counting is turned off.
        await CheckEmailAddressLockedOutAsync(serviceProvider, emailAddress, cancellationToken);

        var configuration = serviceProvider.GetRequiredService<IConfiguration>();

        if (!configuration.GetValue("Cache:IdentityUserFailedCount:IsEnabled", false))
        {
            return;
        }

        var cacheKey = DistributedCache.GetIdentityUserCacheKey<EmailAddressRequestCountDto>(emailAddress);
        var defaultRedisExpiry = TimeSpan.FromMinutes(configuration.GetValue("Cache:IdentityUserFailedCount:RedisLifeTimeInMinute", 1));
        var expiry = redisExpiry ?? defaultRedisExpiry;
        var now = DateTimeOffset.UtcNow;

        var requestCount = await DistributedCache.GetCacheAsync<EmailAddressRequestCountDto>(
            serviceProvider,
            cacheKey,
            cancellationToken: cancellationToken);

        requestCount ??= new EmailAddressRequestCountDto
        {
            EmailAddress = emailAddress,
            FirstRequest = now,
            Count = 0
        };

        // A first-request time in the future would make the remaining duration longer than expiry;
        // clamping it to now keeps that duration at most expiry.
        if (requestCount.FirstRequest > now)
        {
            requestCount.FirstRequest = now;
        }

        requestCount.Count++;

        // The window is fixed from the first request, not sliding. With a one-minute expiry and a
        // first request at 0s, a call at 40s stores the entry for 20s.
        var remainingCacheDuration = requestCount.FirstRequest.Add(expiry) - now;

        // If the window has already passed while the entry still exists, it is kept for 5 seconds
        // instead of being stored with a zero or negative lifetime.
        if (remainingCacheDuration <= TimeSpan.Zero)
        {
            remainingCacheDuration = MinimumCacheDuration;
        }

        await DistributedCache.StoreCacheAsync(
            serviceProvider,
            cacheKey,
            () => Task.FromResult(requestCount)!,
            remainingCacheDuration,
            cancellationToken: cancellationToken);

        var maxAttempts = configuration.GetValue("Cache:IdentityUserFailedCount:MaxAttempts", 5);

        // With the default of 5, calls one to five pass. The sixth call stores the lockout,
        // removes the counter and throws, reporting 5 attempts.
        if (requestCount.Count <= maxAttempts)
        {
            return;
        }

        var lockoutDuration = TimeSpan.FromMinutes(configuration.GetValue("Cache:IdentityUserFailedCount:LockoutTimeInMinute", 5));

        await DistributedCache.StoreCacheAsync(
            serviceProvider,
            GetLockoutCacheKey(emailAddress),
            () => Task.FromResult(requestCount)!,
            lockoutDuration,
            cancellationToken: cancellationToken);

        await DistributedCache.InvalidateCacheItemAsync(
            serviceProvider,
            cacheKey,
            cancellationToken: cancellationToken);

        throw new HttpRequestException(
            $"User locked out after {requestCount.Count - 1} failed attempts.",
            null,
            HttpStatusCode.Forbidden);
    }
}
