/*
 * Serializes any IEntityId struct as its bare Guid, both as a JSON string value and as a property
 * name, so ids can also serve as dictionary keys. Reading rebuilds the id through the type's
 * static FromGuid.
 */
namespace Elvoro.Core.Ids;

using System.Text.Json;
using System.Text.Json.Serialization;

public sealed class EntityIdJsonConverter<T> : JsonConverter<T>
    where T : struct, IEntityId<T>
{
    /// <summary>
    /// GetGuid throws unless the token is a string that holds a valid Guid.
    /// </summary>
    public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) => T.FromGuid(reader.GetGuid());
    public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options) => writer.WriteStringValue(value.Value);
    /// <summary>
    /// Reads a property name written by WriteAsPropertyName back into an id.
    /// </summary>
    public override T ReadAsPropertyName(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) => T.FromGuid(Guid.Parse(reader.GetString()!));
    public override void WriteAsPropertyName(Utf8JsonWriter writer, T value, JsonSerializerOptions options) => writer.WritePropertyName(value.Value.ToString());
}
