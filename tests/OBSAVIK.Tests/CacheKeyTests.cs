/*
 * Checks the cache key and search-pattern strings built by CacheExtensions, without touching any
 * cache. The expected strings show a prefix, then the tier, then a segment, then "entity-" with
 * the type name, with any extra parameters joined by '-'. A search pattern ends in '*' where parts
 * are left out, and the tests check that a key built from the same arguments starts with its
 * pattern. Type names are short for plain types and longer for generic ones, and a blank prefix or
 * a null first argument is refused.
 */
using OBSAVIK.Caches;

namespace OBSAVIK.Tests;

public class Order;

public class OrderCacheItem<T>;

public class CacheKeyTests
{
    [Fact]
    public void KeysAndPatternsFollowTheLayout()
    {
        Assert.Equal("obsavik.iq;memory:entityCache:entity-Order-5-en", CacheExtensions.GetCacheKey<Order>(CacheExtensions.Memory, CacheExtensions.Entity, 5, "en"));
        Assert.Equal("obsavik.iq;distributed:entityCache:entity-Order-5*", CacheExtensions.GetSearchPattern(CacheExtensions.Distributed, CacheExtensions.Entity, "Order", 5));
        // A key built from the same arguments as a pattern is matched by it.
        Assert.StartsWith(CacheExtensions.DistributedCache.GetEntitySearchPattern<Order>(7).TrimEnd('*'), CacheExtensions.DistributedCache.GetEntityCacheKey<Order>(7));
    }

    [Fact]
    public void EachTierUsesItsOwnSegmentAndPrefix()
    {
        Assert.Equal("obsavik.iq;memory:entityCache:entity-Order-1", CacheExtensions.MemoryCache.GetEntityCacheKey(typeof(Order), 1));
        Assert.Equal("obsavik.iq;distributed:identityUserCache:entity-Order-a@b.c", CacheExtensions.DistributedCache.GetIdentityUserCacheKey<Order>("a@b.c"));
        Assert.Equal("obsavik.iq;hybrid:lookups:entity-Order", CacheExtensions.HybridCache.GetCacheKey<Order>("lookups"));
        Assert.Equal("obsavik.iq;hybrid:entityCache:entity-Order*", CacheExtensions.HybridCache.GetEntitySearchPattern<Order>());
        Assert.Equal("obsavik.iq;memory:identityUserCache:entity-Order", CacheExtensions.MemoryCache.GetIdentityUserCacheKey<Order>());
    }

    [Fact]
    public void SearchPatternsWidenWhatIsLeftOut()
    {
        // An empty segment collapses into a '*' right after the tier, so the pattern matches Order
        // entries in any segment of the distributed tier.
        Assert.Equal("obsavik.iq;distributed*:entity-Order*", CacheExtensions.GetSearchPattern(CacheExtensions.Distributed, "", "Order"));
        Assert.Equal("obsavik.iq;hybrid:lookups*", CacheExtensions.GetSearchPattern(CacheExtensions.Hybrid, "lookups", ""));
        // A segment of only whitespace counts as blank, and with no entity name left, the pattern
        // matches the whole memory tier.
        Assert.Equal("obsavik.iq;memory*", CacheExtensions.GetSearchPattern(CacheExtensions.Memory, " ", ""));
    }

    [Fact]
    public void EntityTypeNamesAreShortUnlessGeneric()
    {
        Assert.Equal("Order", CacheExtensions.GetEntityTypeName<Order>());
        Assert.Equal("System.Collections.Generic.List`1<Order>", CacheExtensions.GetEntityTypeName<List<Order>>());
        // For an open generic type, the expected name is a full, namespace-qualified name ending
        // in the arity marker.
        Assert.Equal("OBSAVIK.Tests.Order`1", CacheExtensions.GetEntityTypeName(typeof(OrderCacheItem<>)));
        // The cached items of two entity types have keys and patterns of their own.
        Assert.Equal("OBSAVIK.Tests.Order`1<Order>", CacheExtensions.GetEntityTypeName<OrderCacheItem<Order>>());
        // The key for OrderCacheItem<Box> must not fall under the OrderCacheItem<Order> pattern,
        // so invalidating one closed generic type leaves the other's entries alone.
        Assert.False(CacheExtensions.DistributedCache.GetEntityCacheKey<OrderCacheItem<Box>>(1).StartsWith(CacheExtensions.DistributedCache.GetEntitySearchPattern<OrderCacheItem<Order>>().TrimEnd('*')));
    }

    [Fact]
    public void BlankPrefixIsRefused()
    {
        // Only whitespace in the second argument is enough to throw.
        Assert.Throws<ArgumentException>(() => CacheExtensions.GetCacheKey<Order>(CacheExtensions.Memory, " "));
        Assert.Throws<ArgumentNullException>(() => CacheExtensions.GetCacheKey(null!, CacheExtensions.Memory, "p"));
    }
}
