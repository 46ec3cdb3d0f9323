namespace XamlMcp.Protocol;

/// <summary>
/// Request for tools/call `xaml.props` — the durable per-element property read primitive.
/// `Ref` is mandatory ($ref into the tree). `Filter` is an optional exact property-name match.
/// </summary>
public sealed record PropsRequest
{
    /// <summary>
    /// Mandatory reference into the tree naming the element whose properties are read.
    /// </summary>
    public NodeRef Ref { get; init; }
    public string? Filter { get; init; }
}

/// <summary>
/// One property reading; Value and Priority may be null.
/// </summary>
public sealed record PropertyInfoDto(
    string OwnerType,
    string Name,
    string PropertyType,
    ValueDto? Value,
    string? Priority,
    bool IsReadOnly);
