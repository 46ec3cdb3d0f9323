namespace Elvoro.Core.Ids;

using System.Text.Json.Serialization;

/// <summary>
/// Strongly-typed identifier for a timestamp on the workspace timeline.
/// </summary>
[JsonConverter(typeof(EntityIdJsonConverter<TimestampId>))]
public readonly record struct TimestampId(Guid Value) : IEntityId<TimestampId>
{
    /// <summary>
    /// Wraps Guid.Empty; compares equal to an unset TimestampId.
    /// </summary>
    public static readonly TimestampId None = new(Guid.Empty);
    public static TimestampId New() => new(Guid.NewGuid());
    public static TimestampId FromGuid(Guid value) => new(value);

    /// <summary>
    /// Orders by the wrapped GUID, so the order carries no meaning beyond that.
    /// </summary>
    public int CompareTo(TimestampId other) => Value.CompareTo(other.Value);

    public override string ToString() => Value.ToString();
}
