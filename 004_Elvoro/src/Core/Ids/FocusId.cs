namespace Elvoro.Core.Ids;

using System.Text.Json.Serialization;

/// <summary>
/// Strongly-typed identifier for a focus (a span of story time on a lane).
/// </summary>
[JsonConverter(typeof(EntityIdJsonConverter<FocusId>))]
public readonly record struct FocusId(Guid Value) : IEntityId<FocusId>
{
    /// <summary>
    /// Wraps Guid.Empty; compares equal to an unset FocusId.
    /// </summary>
    public static readonly FocusId None = new(Guid.Empty);
    public static FocusId New() => new(Guid.NewGuid());
    public static FocusId FromGuid(Guid value) => new(value);

    /// <summary>
    /// Orders by the wrapped GUID, so the order carries no meaning beyond that.
    /// </summary>
    public int CompareTo(FocusId other) => Value.CompareTo(other.Value);

    public override string ToString() => Value.ToString();
}
