namespace XamlMcp.Protocol;

/// <summary>
/// One property change within a settle window, pairing the digest of the affected node with the old
/// and new values as strings.
/// </summary>
public sealed record DigestPropertyChangeDto(
    DigestNodeDto Node,
    string Property,
    string OldValue,
    string NewValue);

/// <summary>
/// A change among top-level items, identified by kind, type and name rather than by tree reference.
/// </summary>
public sealed record DigestTopLevelChangeDto(string Kind, string Type, string Name);

/// <summary>
/// Settle-window change digest, identity/structure-lean. NodesAdded/NodesRemoved carry digests,
/// not refs; the *Total counts survive truncation of the lists.
/// </summary>
public sealed record ChangeDigestDto(
    IReadOnlyList<DigestNodeDto> NodesAdded,
    int NodesAddedTotal,
    IReadOnlyList<DigestNodeDto> NodesRemoved,
    int NodesRemovedTotal,
    IReadOnlyList<DigestPropertyChangeDto> PropertyChanges,
    int PropertyChangesTotal,
    IReadOnlyList<DigestTopLevelChangeDto> TopLevelChanges,
    int TopLevelChangesTotal,
    IReadOnlyList<string> RenderChanged,
    int SettleMs,
    string Attribution,
    bool Truncated = false);
