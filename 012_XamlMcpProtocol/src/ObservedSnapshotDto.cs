namespace XamlMcp.Protocol;

/// <summary>
/// Observed snapshot payload wrapping the captured tree.
/// </summary>
public sealed record ObservedSnapshotDto(TreeResult Tree);
