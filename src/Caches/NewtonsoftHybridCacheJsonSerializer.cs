using System.Buffers;
using System.Text;
using Microsoft.Extensions.Caching.Hybrid;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace OBSAVIK.Caches;

/// <summary>
/// Provides a serializer for Hybrid Cache that uses the Newtonsoft.Json library for serialization and deserialization.
/// </summary>
/// <typeparam name="T">
/// The type of the object to be serialized or deserialized.
/// </typeparam>
public class NewtonsoftHybridCacheJsonSerializer<T> : IHybridCacheSerializer<T>
{
    /// <summary>
    /// Serializes an object of type T to a sequence of bytes and writes it to the specified buffer.
    /// </summary>
    /// <param name="value">
    /// The object to be serialized.
    /// </param>
    /// <param name="target">
    /// The buffer to store the serialized byte data.
    /// </param>
    public void Serialize(T value, IBufferWriter<byte> target)
    {
        // The whole payload is built as one string and then one byte array before being copied
        // into the buffer, so large values are held in memory twice.
        target.Write(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value, PrivateResolver.JsonSerializerSettings)));
    }

    /// <summary>
    /// Deserializes a binary source into an object of the specified type.
    /// </summary>
    /// <param name="source">
    /// The binary source to deserialize.
    /// </param>
    /// <returns>
    /// The deserialized object of type <typeparamref name="T"/>.
    /// </returns>
    public T Deserialize(ReadOnlySequence<byte> source)
    {
        // The null-forgiving operator hides that a stored JSON "null" deserializes to default(T),
        // which callers may receive as null.
        return JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(source.ToArray()), PrivateResolver.JsonSerializerSettings)!;
    }
}

/// <summary>
/// Resolver that lets Newtonsoft.Json fill properties whose setter is non-public, so cached objects
/// with private setters round-trip instead of losing those values.
/// </summary>
public class PrivateResolver : DefaultContractResolver
{
    /// <summary>
    /// One shared settings instance keeps serialize and deserialize symmetric;
    /// ReferenceLoopHandling.Ignore drops a looping reference instead of throwing.
    /// </summary>
    public static readonly JsonSerializerSettings JsonSerializerSettings = new()
    {
        Formatting = Formatting.None,
        ContractResolver = new PrivateResolver(),
        ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
        ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor,
    };

    protected override Newtonsoft.Json.Serialization.JsonProperty CreateProperty(System.Reflection.MemberInfo member,
        MemberSerialization memberSerialization)
    {
        var prop = base.CreateProperty(member, memberSerialization);

        // Only properties the base resolver marked read-only are reconsidered; fields and get-only
        // properties without any setter stay unwritable.
        if (!prop.Writable)
        {
            var property = member as System.Reflection.PropertyInfo;
            var hasPrivateSetter = property?.GetSetMethod(true) != null;
            prop.Writable = hasPrivateSetter;
        }

        return prop;
    }
}
