namespace Elvoro.Core.Ids;

using System.Text.Json.Serialization;

/// <summary>
/// Strongly-typed identifier for a saved timeline (route) entry.
/// </summary>
[JsonConverter(typeof(EntityIdJsonConverter<TimelineEntryId>))]
public readonly record struct TimelineEntryId(Guid Value) : IEntityId<TimelineEntryId>
{
    /// <summary>
    /// Wraps Guid.Empty; compares equal to an unset TimelineEntryId.
    /// </summary>
    public static readonly TimelineEntryId None = new(Guid.Empty);
    public static TimelineEntryId New() => new(Guid.NewGuid());
    public static TimelineEntryId FromGuid(Guid value) => new(value);

    /// <summary>
    /// Orders by the wrapped GUID, so the order carries no meaning beyond that.
    /// </summary>
    public int CompareTo(TimelineEntryId other) => Value.CompareTo(other.Value);

    public override string ToString() => Value.ToString();
}
