namespace Elvoro.Core.Ids;

using System.Text.Json.Serialization;

/// <summary>
/// Strongly-typed identifier for a lane of the workspace.
/// </summary>
[JsonConverter(typeof(EntityIdJsonConverter<LaneId>))]
public readonly record struct LaneId(Guid Value) : IEntityId<LaneId>
{
    /// <summary>
    /// Wraps Guid.Empty; compares equal to an unset LaneId.
    /// </summary>
    public static readonly LaneId None = new(Guid.Empty);
    public static LaneId New() => new(Guid.NewGuid());
    public static LaneId FromGuid(Guid value) => new(value);

    /// <summary>
    /// Orders by the wrapped GUID, so the order carries no meaning beyond that.
    /// </summary>
    public int CompareTo(LaneId other) => Value.CompareTo(other.Value);

    public override string ToString() => Value.ToString();
}
