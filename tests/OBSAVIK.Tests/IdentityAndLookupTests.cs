/*
 * Tests two cache-backed features, each through a service provider that TestServices.BuildCache
 * builds over in-memory settings with Redis as the second tier. The first is per-email failure
 * counting and lockout in IdentityCacheExtensions. The second is paged lookup caching in
 * LookupsCacheExtensions, which reads from CountryDataManager. That manager records every skip/max
 * pair it receives in a static list, so a test can tell a cache hit from a data-manager call. A
 * fresh Guid in each email or filter keeps entries that earlier runs left in Redis from changing
 * the results.
 */
using System.Linq.Expressions;
using System.Net;
using Microsoft.Extensions.DependencyInjection;
using OBSAVIK.Identity;
using OBSAVIK.Lookups;

namespace OBSAVIK.Tests;

public class IdentityTests
{
    [Fact]
    public async Task FailuresPastTheLimitLockTheAddressOut()
    {
        // With MaxAttempts at 2, the first two calls only count. The third goes past the limit and
        // throws, and its message carries the configured limit.
        using var services = TestServices.BuildCache(new Dictionary<string, string?>
        {
            ["Cache:IsEnabled"] = "true",
            ["Cache:IdentityUserFailedCount:IsEnabled"] = "true",
            ["Cache:IdentityUserFailedCount:MaxAttempts"] = "2",
        });
        // A new address per run means a failure count stored in Redis by an earlier run cannot
        // trip the lockout early.
        var email = $"{Guid.NewGuid()}@example.com";

        await IdentityCacheExtensions.HandleEmailAddressRequestCountAsync(services, email);
        await IdentityCacheExtensions.HandleEmailAddressRequestCountAsync(services, email);
        var lockedOut = await Assert.ThrowsAsync<HttpRequestException>(() => IdentityCacheExtensions.HandleEmailAddressRequestCountAsync(services, email));
        Assert.Equal(HttpStatusCode.Forbidden, lockedOut.StatusCode);
        Assert.Equal("User locked out after 2 failed attempts.", lockedOut.Message);

        // Once the address is locked, both the read-only check and any further counting call throw
        // Forbidden.
        var check = await Assert.ThrowsAsync<HttpRequestException>(() => IdentityCacheExtensions.CheckEmailAddressLockedOutAsync(services, email));
        Assert.Equal(HttpStatusCode.Forbidden, check.StatusCode);
        var again = await Assert.ThrowsAsync<HttpRequestException>(() => IdentityCacheExtensions.HandleEmailAddressRequestCountAsync(services, email));
        Assert.Equal(HttpStatusCode.Forbidden, again.StatusCode);
        // Another address is not affected.
        await IdentityCacheExtensions.CheckEmailAddressLockedOutAsync(services, "other-" + email);
    }

    [Fact]
    public async Task NothingIsCountedWhileCountingIsDisabled()
    {
        // The IdentityUserFailedCount:IsEnabled key is left out. With MaxAttempts at 1, a counting
        // call would throw by the second call, so four calls that all return show that nothing was
        // counted.
        using var services = TestServices.BuildCache(new Dictionary<string, string?>
        {
            ["Cache:IsEnabled"] = "true",
            ["Cache:IdentityUserFailedCount:MaxAttempts"] = "1",
        });
        var email = $"{Guid.NewGuid()}@example.com";

        for (var i = 0; i < 4; i++)
        {
            await IdentityCacheExtensions.HandleEmailAddressRequestCountAsync(services, email);
        }
    }
}

public record Country(string Name);

/// <summary>
/// The positional parameters are declared again as settable properties that start from the
/// constructor values. The defaults are skip 0 and max 10.
/// </summary>
public record LookupRequest(string? Filter, int SkipCount = 0, int MaxResultCount = 10) : ILookupRequestDto
{
    public int SkipCount { get; set; } = SkipCount;
    public int MaxResultCount { get; set; } = MaxResultCount;
    public string? Filter { get; set; } = Filter;
}

/// <summary>The caller's data manager: a list in memory that records each call.</summary>
public class CountryDataManager : ILookupDataManager<Country>
{
    /// <summary>
    /// The list is static, so every provider and test shares it. LookupAsync adds to it under a
    /// lock on the list itself, and each test clears it before counting calls.
    /// </summary>
    public static readonly List<(int Skip, int Max)> Calls = [];

    /// <summary>
    /// Thirty names, Country 1 to Country 30. The filter "1" matches 12 of them: 1, 10 to 19, and
    /// 21.
    /// </summary>
    private static readonly Country[] Countries = Enumerable.Range(1, 30).Select(i => new Country($"Country {i}")).ToArray();

    public Task<(int TotalCount, IReadOnlyList<Country> Items)> LookupAsync(int skipCount, int maxResultCount, Expression<Func<Country, bool>>? filterPredicate, CancellationToken cancellationToken)
    {
        lock (Calls) Calls.Add((skipCount, maxResultCount));
        // A null predicate matches all thirty. TotalCount counts every match before paging, while
        // Items holds only the skip/take window.
        var matches = Countries.AsQueryable().Where(filterPredicate ?? (_ => true)).ToList();
        return Task.FromResult<(int, IReadOnlyList<Country>)>((matches.Count, matches.Skip(skipCount).Take(maxResultCount).ToList()));
    }
}

// One class, so no other test invalidates the Country pages while these run.
public class LookupTests
{
    /// <summary>
    /// Turns on the cache and Redis, toggles the two lookup-level switches, and registers
    /// CountryDataManager as the source of Country pages.
    /// </summary>
    private static ServiceProvider Build(bool cacheEnabled, bool hybrid) => TestServices.BuildCache(
        new Dictionary<string, string?>
        {
            ["Cache:IsEnabled"] = "true",
            ["Redis:IsEnabled"] = "true",
            ["Cache:Lookups:IsCacheEnabled"] = cacheEnabled.ToString(),
            ["Cache:Lookups:IsHybridCacheEnable"] = hybrid.ToString(),
        },
        configure: services => services.RegisterLookupsCache<Country, CountryDataManager>());

    private static Expression<Func<Country, bool>> NameHas(string text) => c => c.Name.Contains(text);

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task PagesAreCachedUntilInvalidated(bool hybrid)
    {
        using var services = Build(cacheEnabled: true, hybrid);
        CountryDataManager.Calls.Clear();
        // A filter of its own keeps earlier runs' pages out of this test.
        var run = Guid.NewGuid().ToString("N");
        var filter = new LookupRequest(run);

        // No country name contains the Guid, so TotalCount is 0. The second, identical request is
        // answered from the cache, which leaves one recorded call.
        var first = await LookupsCacheExtensions.GetLookupCacheAsync(services, filter, NameHas(run));
        await LookupsCacheExtensions.GetLookupCacheAsync(services, new LookupRequest(run), NameHas(run));
        Assert.Equal(0, first.TotalCount);
        Assert.Single(CountryDataManager.Calls);

        // With Filter null the predicate is expected to be ignored: had it applied, this page
        // would be empty and could not equal pageAgain. Skip 10 and max 10 give 30 in total, and
        // the page starts at Country 11.
        var page = await LookupsCacheExtensions.GetLookupCacheAsync(services, new LookupRequest(null, 10, 10), NameHas(run));
        var pageAgain = await LookupsCacheExtensions.GetLookupCacheAsync<Country>(services, new LookupRequest(null, 10, 10));
        Assert.Equal(30, pageAgain.TotalCount);
        Assert.Equal(page.Items, pageAgain.Items);
        Assert.Equal("Country 11", pageAgain.Items[0].Name);

        // Invalidation drops every cached Country page, so both the filtered and the unfiltered
        // request reach the data manager again, giving two calls.
        await LookupsCacheExtensions.InvalidateLookupCacheAsync<Country>(services);
        CountryDataManager.Calls.Clear();
        await LookupsCacheExtensions.GetLookupCacheAsync(services, new LookupRequest(run), NameHas(run));
        await LookupsCacheExtensions.GetLookupCacheAsync<Country>(services, new LookupRequest(null, 10, 10));
        Assert.Equal(2, CountryDataManager.Calls.Count);
    }

    [Fact]
    public async Task PagingIsSnappedAndAFilterNeedsItsPredicate()
    {
        using var services = Build(cacheEnabled: true, hybrid: true);
        CountryDataManager.Calls.Clear();
        // Requests skip 15 and max 25, yet with caching on the data manager receives skip 0 and
        // max 10.
        var request = new LookupRequest(Guid.NewGuid().ToString("N"), 15, 25);

        await LookupsCacheExtensions.GetLookupCacheAsync(services, request, NameHas("x"));
        Assert.Equal((0, 10), CountryDataManager.Calls.Single());
        // A request with a Filter but no predicate throws ArgumentNullException.
        await Assert.ThrowsAsync<ArgumentNullException>(() => LookupsCacheExtensions.GetLookupCacheAsync<Country>(services, new LookupRequest("x")));
    }

    [Fact]
    public async Task WithCachingOffEveryCallReachesTheDataManager()
    {
        using var services = Build(cacheEnabled: false, hybrid: true);
        CountryDataManager.Calls.Clear();

        // With caching off, paging passes through unchanged as (15, 25) and both calls reach the
        // data manager. The filter "1" gives a total of 12.
        var result = await LookupsCacheExtensions.GetLookupCacheAsync(services, new LookupRequest("1", 15, 25), NameHas("1"));
        await LookupsCacheExtensions.GetLookupCacheAsync(services, new LookupRequest("1", 15, 25), NameHas("1"));

        Assert.Equal(new[] { (15, 25), (15, 25) }, CountryDataManager.Calls);
        Assert.Equal(12, result.TotalCount);
    }
}
