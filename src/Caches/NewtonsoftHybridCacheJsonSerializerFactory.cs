using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.Caching.Hybrid;

namespace OBSAVIK.Caches;

/// <summary>
/// Provides a factory for creating serializers used for hybrid caching with JSON serialization.
/// </summary>
public class NewtonsoftHybridCacheJsonSerializerFactory : IHybridCacheSerializerFactory
{
    /// <summary>
    /// Attempts to create a serializer for the specified type using JSON serialization.
    /// </summary>
    /// <typeparam name="T">
    /// The type of the object to be serialized.
    /// </typeparam>
    /// <param name="serializer">
    /// When this method returns, contains the created serializer, if the operation succeeds; otherwise, <c>null</c>.
    /// </param>
    /// <returns>
    /// <c>true</c> if the serializer creation is successful; otherwise, <c>false</c>.
    /// </returns>
    public bool TryCreateSerializer<T>([NotNullWhen(true)] out IHybridCacheSerializer<T>? serializer)
    {
        // Always succeeds for every T, so no other registered serializer factory is consulted once
        // this one is asked.
        serializer = new NewtonsoftHybridCacheJsonSerializer<T>();

        return true;
    }
}
