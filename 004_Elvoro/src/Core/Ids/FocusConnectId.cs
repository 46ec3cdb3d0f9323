namespace Elvoro.Core.Ids;

using System.Text.Json.Serialization;

/// <summary>
/// Strongly-typed identifier for a connection between two foci.
/// </summary>
[JsonConverter(typeof(EntityIdJsonConverter<FocusConnectId>))]
public readonly record struct FocusConnectId(Guid Value) : IEntityId<FocusConnectId>
{
    /// <summary>
    /// Wraps Guid.Empty; compares equal to an unset FocusConnectId.
    /// </summary>
    public static readonly FocusConnectId None = new(Guid.Empty);
    public static FocusConnectId New() => new(Guid.NewGuid());
    public static FocusConnectId FromGuid(Guid value) => new(value);

    /// <summary>
    /// Orders by the wrapped GUID, so the order carries no meaning beyond that.
    /// </summary>
    public int CompareTo(FocusConnectId other) => Value.CompareTo(other.Value);

    public override string ToString() => Value.ToString();
}
