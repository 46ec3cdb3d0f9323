namespace XamlMcp.Protocol;

/// <summary>
/// props — list a node's properties with value, priority, inheritance
/// and its command ("callable method") slots.
/// </summary>
public sealed record PropsResult(
    IReadOnlyList<PropertyInfoDto> Properties,
    IReadOnlyList<string> Patterns,
    IReadOnlyList<CommandSlotDto> CommandSlots);

/// <summary>
/// set-prop — set any property by name with a typed value and observe
/// the effective result.
/// </summary>
public sealed record SetPropRequest
{
    public NodeRef Ref { get; init; }

    /// <summary>Owner class name; empty uses the element's own type.</summary>
    public string Owner { get; init; } = "";

    public string Name { get; init; } = "";

    /// <summary>
    /// Defaults to a Null-kind value, so a request that omits Value sets the property to null
    /// rather than leaving it unchanged.
    /// </summary>
    public ValueDto Value { get; init; } = new(ValueKind.Null);

    /// <summary>
    /// Settle briefly and report near-term effective-value changes.
    /// </summary>
    public ObserveOptionsDto? Observe { get; init; }
}

/// <summary>
/// NewPriority is plain text, so callers compare it as a string rather than against an enum.
/// </summary>
public sealed record SetPropResult(
    ValueDto EffectiveValue,
    string NewPriority,
    ChangeDigestDto? Digest = null,
    ObservedSnapshotDto? Snapshot = null);
