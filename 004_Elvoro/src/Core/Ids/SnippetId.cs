namespace Elvoro.Core.Ids;

using System.Text.Json.Serialization;

/// <summary>
/// Strongly-typed identifier for a corkboard snippet.
/// </summary>
[JsonConverter(typeof(EntityIdJsonConverter<SnippetId>))]
public readonly record struct SnippetId(Guid Value) : IEntityId<SnippetId>
{
    /// <summary>
    /// Wraps Guid.Empty; compares equal to an unset SnippetId.
    /// </summary>
    public static readonly SnippetId None = new(Guid.Empty);
    public static SnippetId New() => new(Guid.NewGuid());
    public static SnippetId FromGuid(Guid value) => new(value);

    /// <summary>
    /// Orders by the wrapped GUID, so the order carries no meaning beyond that.
    /// </summary>
    public int CompareTo(SnippetId other) => Value.CompareTo(other.Value);

    public override string ToString() => Value.ToString();
}
