namespace XamlMcp.Protocol;

/// <summary>
/// A reference to one live node, as handed out by a tree, search or ancestors result: the
/// result's <c>SnapshotId</c> together with the node's <see cref="TreeNodeDto.NodeId"/>.
/// A ref from an earlier snapshot is refused as stale; query again for fresh refs.
/// </summary>
public sealed record NodeRef(long SnapshotId, int NodeId);
