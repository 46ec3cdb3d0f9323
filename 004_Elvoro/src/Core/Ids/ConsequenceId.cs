namespace Elvoro.Core.Ids;

using System.Text.Json.Serialization;

/// <summary>
/// Strongly-typed identifier for a consequence recorded on a scene or connection.
/// </summary>
[JsonConverter(typeof(EntityIdJsonConverter<ConsequenceId>))]
public readonly record struct ConsequenceId(Guid Value) : IEntityId<ConsequenceId>
{
    /// <summary>
    /// Wraps Guid.Empty; compares equal to an unset ConsequenceId.
    /// </summary>
    public static readonly ConsequenceId None = new(Guid.Empty);
    public static ConsequenceId New() => new(Guid.NewGuid());
    public static ConsequenceId FromGuid(Guid value) => new(value);

    /// <summary>
    /// Orders by the wrapped GUID, so the order carries no meaning beyond that.
    /// </summary>
    public int CompareTo(ConsequenceId other) => Value.CompareTo(other.Value);

    public override string ToString() => Value.ToString();
}
