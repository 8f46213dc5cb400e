/*
 * Runs the memory, distributed and hybrid cache helpers against service providers built by
 * TestServices, with Redis at TestServices.Redis. Each test counts how many times the factory runs
 * through _calls, and each stored value records that count. Two providers built from the same
 * settings stand in for two processes, which share the distributed tier only through Redis.
 * SearchKeys lists the Redis keys that match a pattern, and the tests use it to check what did and
 * did not reach Redis.
 */
using OBSAVIK.Caches;
using StackExchange.Redis;
using static OBSAVIK.Caches.CacheExtensions;

namespace OBSAVIK.Tests;

/// <summary>A cached value whose property has a private setter and whose default constructor is private.</summary>
public class Box
{
    private Box()
    {
    }

    public Box(string value) => Value = value;

    public string Value { get; private set; } = "";
}

public class CacheTests
{
    /// <summary>
    /// Both switches are on; the tests that turn one off pass their own dictionary instead.
    /// </summary>
    private static readonly Dictionary<string, string?> Enabled = new() { ["Cache:IsEnabled"] = "true", ["Redis:IsEnabled"] = "true" };

    /// <summary>
    /// xUnit creates a new class instance for each test, so this starts at 0 in every test.
    /// </summary>
    private int _calls;

    private Task<Box> Factory()
    {
        _calls++;
        // The first call gives "value-1", the second "value-2", and so on, so each assertion shows
        // which call produced the cached value.
        return Task.FromResult(new Box("value-" + _calls));
    }

    [Fact]
    public async Task MemoryCacheRunsTheFactoryOnceUntilInvalidated()
    {
        using var services = TestServices.BuildCache(Enabled);
        var id = Guid.NewGuid();
        var key = MemoryCache.GetEntityCacheKey<Order>(id);

        Assert.Equal("value-1", (await MemoryCache.GetOrStoreCacheAsync(services, key, Factory)).Value);
        // A second read returns "value-1" because the factory did not run again.
        Assert.Equal("value-1", (await MemoryCache.GetOrStoreCacheAsync(services, key, Factory)).Value);
        Assert.Equal("value-1", (await MemoryCache.GetCacheAsync<Box>(services, key))!.Value);

        // The pattern wraps the key's type and id in wildcards and removes the entry from memory.
        await MemoryCache.InvalidateCacheByPatternAsync(services, $"*Order-{id}*");
        Assert.Null(await MemoryCache.GetCacheAsync<Box>(services, key));
        // After the removal the factory runs again, giving "value-2".
        Assert.Equal("value-2", (await MemoryCache.GetOrStoreCacheAsync(services, key, Factory)).Value);

        await MemoryCache.InvalidateCacheItemAsync(services, key);
        // StoreCacheAsync runs the factory even though nothing is read first, so the value becomes
        // "value-3".
        await MemoryCache.StoreCacheAsync(services, key, Factory);
        Assert.Equal("value-3", (await MemoryCache.GetCacheAsync<Box>(services, key))!.Value);
        // Memory entries never reach Redis.
        Assert.Empty(await SearchKeys(services, key));
    }

    [Fact]
    public async Task DistributedCacheIsSharedThroughRedis()
    {
        using var first = TestServices.BuildCache(Enabled);
        using var second = TestServices.BuildCache(Enabled);
        var id = Guid.NewGuid();
        var key = DistributedCache.GetEntityCacheKey<Order>(id);

        Assert.Equal("value-1", (await DistributedCache.GetOrStoreCacheAsync(first, key, Factory)).Value);
        // The second provider has its own memory but shares Redis, so it gets the first provider's
        // value without calling the factory.
        Assert.Equal("value-1", (await DistributedCache.GetOrStoreCacheAsync(second, key, Factory)).Value);
        // The private setter was filled from the JSON that Redis held.
        Assert.Equal("value-1", (await DistributedCache.GetCacheAsync<Box>(second, key))!.Value);
        // One call in total proves the second provider read from Redis.
        Assert.Equal(1, _calls);

        await DistributedCache.InvalidateCacheItemAsync(first, key);
        // Removal through the first provider is seen by the second, because both read the same
        // Redis key.
        Assert.Null(await DistributedCache.GetCacheAsync<Box>(second, key));
        await DistributedCache.StoreCacheAsync(first, key, Factory);
        Assert.Equal("value-2", (await DistributedCache.GetCacheAsync<Box>(second, key))!.Value);

        // A failing factory or a cancelled call is not run again as a cache error.
        var other = DistributedCache.GetEntityCacheKey<Order>(Guid.NewGuid());
        await Assert.ThrowsAsync<InvalidOperationException>(() => DistributedCache.GetOrStoreCacheAsync<Box>(first, other, () => { _calls++; throw new InvalidOperationException(); }));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => DistributedCache.GetOrStoreCacheAsync(first, other, Factory, cancellationToken: new CancellationToken(true)));
        // Three calls: the first store, the store that gave "value-2", and the throwing factory
        // once; the cancelled call never reaches the factory.
        Assert.Equal(3, _calls);
    }

    [Fact]
    public async Task UnhashedEntriesAreRawJsonUnderTheExactKey()
    {
        using var services = TestServices.BuildCache(Enabled);
        var id = Guid.NewGuid();
        var key = DistributedCache.GetCacheKey<Order>("unhashed", id);

        Assert.Equal("value-1", (await DistributedCache.GetOrStoreUnhashedCacheAsync(services, key, Factory)).Value);
        Assert.Equal("value-1", (await DistributedCache.GetOrStoreUnhashedCacheAsync(services, key, Factory)).Value);
        await using var redis = await ConnectionMultiplexer.ConnectAsync(TestServices.Redis);
        // A plain Redis string GET on the exact key returns the serialized JSON, so other readers
        // can use the entry without this library.
        Assert.Equal("{\"Value\":\"value-1\"}", (string?)await redis.GetDatabase().StringGetAsync(key));

        await DistributedCache.StoreUnhashedCacheAsync(services, key, Factory);
        // StoreUnhashedCacheAsync overwrites the entry with the second factory result.
        Assert.Equal("value-2", (await DistributedCache.GetUnhashedCacheAsync<Box>(services, key))!.Value);
    }

    [Fact]
    public async Task EntityAndPatternInvalidationRemoveHashedAndUnhashedKeys()
    {
        using var services = TestServices.BuildCache(Enabled);
        var id = Guid.NewGuid();
        var hashed = DistributedCache.GetCacheKey<Order>("orders", id, 1);
        var unhashed = DistributedCache.GetCacheKey<Order>("orders", id, 2);
        await DistributedCache.StoreCacheAsync(services, hashed, Factory);
        await DistributedCache.StoreUnhashedCacheAsync(services, unhashed, Factory);

        var pattern = DistributedCache.GetSearchPattern<Order>("orders", id);
        // One pattern built from the segment and id finds both the hashed and the unhashed key, so
        // both kinds of entry live under the same key layout.
        Assert.Equal(new[] { hashed, unhashed }.Order(), (await SearchKeys(services, pattern)).Order());

        // Invalidation by type, segment and id clears both entries at once.
        await DistributedCache.InvalidateCacheAsync<Order>(services, "orders", postfixParams: id);
        Assert.Empty(await SearchKeys(services, pattern));

        await DistributedCache.StoreCacheAsync(services, hashed, Factory);
        // A hand-written pattern covering only the id also reaches the hashed entry.
        await DistributedCache.InvalidateCacheByPatternAsync(services, $"*{id}*");
        Assert.Null(await DistributedCache.GetCacheAsync<Box>(services, hashed));
    }

    [Fact]
    public async Task HybridCacheUsesBothTiers()
    {
        using var first = TestServices.BuildCache(Enabled);
        using var second = TestServices.BuildCache(Enabled);
        var id = Guid.NewGuid();
        var key = HybridCache.GetEntityCacheKey<Order>(id);

        Assert.Equal("value-1", (await HybridCache.GetOrStoreCacheAsync(first, key, Factory)).Value);
        // The second process has nothing in memory and finds the value in Redis.
        Assert.Equal("value-1", (await HybridCache.GetCacheAsync<Box>(second, key))!.Value);

        // Invalidation by type and id clears the memory entry too, which is why the first provider
        // misses on the next line.
        await HybridCache.InvalidateCacheAsync<Order>(first, Entity, postfixParams: id);
        Assert.Null(await HybridCache.GetCacheAsync<Box>(first, key));
        Assert.Equal("value-2", (await HybridCache.GetOrStoreCacheAsync(first, key, Factory)).Value);

        await HybridCache.InvalidateCacheByPatternAsync(first, $"*{id}*");
        await HybridCache.StoreCacheAsync(first, key, Factory);
        Assert.Equal("value-3", (await HybridCache.GetCacheAsync<Box>(first, key))!.Value);
        await HybridCache.InvalidateCacheItemAsync(first, key);
        // After item invalidation nothing is left in Redis under the key.
        Assert.Empty(await SearchKeys(first, key));
    }

    [Fact]
    public async Task DisabledCacheRunsEachFactoryAndStoresNothing()
    {
        using var disabled = TestServices.BuildCache(new Dictionary<string, string?> { ["Cache:IsEnabled"] = "false", ["Redis:IsEnabled"] = "true" });
        using var enabled = TestServices.BuildCache(Enabled);
        // A hybrid key is used for every tier here; only the tier called decides where a value
        // would go.
        var key = HybridCache.GetEntityCacheKey<Order>(Guid.NewGuid());

        await MemoryCache.GetOrStoreCacheAsync(disabled, key, Factory);
        await DistributedCache.GetOrStoreCacheAsync(disabled, key, Factory);
        await HybridCache.GetOrStoreCacheAsync(disabled, key, Factory);
        await DistributedCache.GetOrStoreUnhashedCacheAsync(disabled, key, Factory);
        // A condition that disables caching wins over the setting.
        await HybridCache.GetOrStoreCacheAsync(enabled, key, Factory, disableCacheCondition: () => true);
        // Repeated so that a second run of the factory shows nothing was stored by the first.
        await HybridCache.GetOrStoreCacheAsync(enabled, key, Factory, disableCacheCondition: () => true);

        // Six calls: four from the disabled provider and two from the runs with the condition set.
        Assert.Equal(6, _calls);
        Assert.Null(await HybridCache.GetCacheAsync<Box>(disabled, key));
        // Checked through the enabled provider, since SearchKeys on a disabled cache proves
        // nothing about Redis.
        Assert.Empty(await SearchKeys(enabled, key));
    }

    [Fact]
    public async Task SearchKeysIsEmptyAndLoggedWhileRedisIsDisabled()
    {
        var logs = new TestLoggerProvider();
        using var enabled = TestServices.BuildCache(Enabled);
        using var disabled = TestServices.BuildCache(new Dictionary<string, string?> { ["Cache:IsEnabled"] = "true", ["Redis:IsEnabled"] = "false" }, logs);
        var key = DistributedCache.GetEntityCacheKey<Order>(Guid.NewGuid());
        // The entry is stored through a provider whose Redis is on, so the key does exist in
        // Redis.
        await DistributedCache.StoreCacheAsync(enabled, key, Factory);

        Assert.Single(await SearchKeys(enabled, key));
        // The same search through a provider with Redis off returns nothing, even though the key
        // exists.
        Assert.Empty(await SearchKeys(disabled, key));
        Assert.Contains(logs.Messages, m => m.StartsWith($"Redis is disabled; SearchKeys returning empty for Pattern={key}."));
    }
}
