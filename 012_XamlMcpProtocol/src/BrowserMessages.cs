namespace XamlMcp.Protocol;

/// <summary>
/// pseudo-class — force or release an element's CSS pseudo class,
/// returning the normalized class list.
/// </summary>
public sealed record PseudoClassRequest
{
    public NodeRef Ref { get; init; }
    public string Name { get; init; } = "";
    /// <summary>
    /// True forces the pseudo class on; false releases the forced state.
    /// </summary>
    public bool On { get; init; }

    /// <summary>Settle briefly and observe any digest in the reply.</summary>
    public ObserveOptionsDto? Observe { get; init; }
}

/// <summary>
/// Classes is the element's normalized class list after the change, not just the class that was
/// toggled.
/// </summary>
public sealed record PseudoClassResult(
    IReadOnlyList<string> Classes,
    ChangeDigestDto? Digest = null,
    ObservedSnapshotDto? Snapshot = null);
