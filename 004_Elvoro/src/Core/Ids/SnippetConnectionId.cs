namespace Elvoro.Core.Ids;

using System.Text.Json.Serialization;

/// <summary>
/// Strongly-typed identifier for a connection between two corkboard snippets.
/// </summary>
[JsonConverter(typeof(EntityIdJsonConverter<SnippetConnectionId>))]
public readonly record struct SnippetConnectionId(Guid Value) : IEntityId<SnippetConnectionId>
{
    /// <summary>
    /// Wraps Guid.Empty; compares equal to an unset SnippetConnectionId.
    /// </summary>
    public static readonly SnippetConnectionId None = new(Guid.Empty);
    public static SnippetConnectionId New() => new(Guid.NewGuid());
    public static SnippetConnectionId FromGuid(Guid value) => new(value);

    /// <summary>
    /// Orders by the wrapped GUID, so the order carries no meaning beyond that.
    /// </summary>
    public int CompareTo(SnippetConnectionId other) => Value.CompareTo(other.Value);

    public override string ToString() => Value.ToString();
}
