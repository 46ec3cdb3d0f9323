namespace XamlMcp.Protocol;

/// <summary>
/// Parameters for the <c>xamlmcp/tree</c> (element-tree query) bridge RPC and its MCP <c>xaml_tree</c> mirror.
/// </summary>
public sealed record TreeRequest
{
    /// <summary>Widest <see cref="Depth"/> the bridge / MCP validator accepts.</summary>
    public const int MaximumDepth = 24;

    /// <summary>
    /// <c>"visual"</c> (default) walks the live visual tree rooted at <see cref="Root"/> (or the active document's root); <c>"logical"</c>
    /// walks the logical tree (controls project children through their data templates).
    /// </summary>
    public string Scope { get; init; } = "visual";

    /// <summary>
    /// Optional root node-ref (<c>{fileId, nodeId}</c> of the live node) from a previous response; when set, scope that subtree instead of
    /// the document root. The bridge validates it; an unknown/deregistered/stale ref returns a structured <c>invalid-root</c> error.
    /// </summary>
    public NodeRef? Root { get; init; }

    /// <summary>Maximum depth to expand; <c>null</c> = unlimited. Children at the cap carry their <see cref="TreeNodeDto.ChildCount"/> but no expanded children.</summary>
    public int? Depth { get; init; }

    /// <summary>Maximum nodes to return overall (counted in pre-order); excess surfaces as <c>truncated = true</c>. Defaults to 500.</summary>
    public int MaxNodes { get; init; } = 500;
}

/// <summary>
/// One node in a <c>xaml_tree</c> result. Built once per query and immutable thereafter — the natural vocabulary for an agent
/// to discuss widgets (every node carries the same <c>{fileId, nodeId}</c> stamp the wire envelope uses).
/// </summary>
/// <param name="NodeId">The stable per-document int from the registry; combined with <see cref="TreeResult"/>'s sibling <c>fileId</c>, this is the <c>{fileId, nodeId}</c> ref other tools accept (<c>xaml_select</c>, etc.).</param>
/// <param name="Type">Resolved CLR type name (e.g. <c>"Button"</c>, <c>"Grid"</c> for a visual; <c>"TextBlock"</c> for a control's logical projection).</param>
/// <param name="Name"><c>Visual.Name</c> (visual) or <c>FrameworkElement.Name</c> (controls) when non-empty; null otherwise.</param>
/// <param name="ChildCount">Number of children reachable in this scope (visual: <c>VisualTreeHelper.GetChildrenCount</c>; logical: <c>LogicalTreeHelper.GetChildren</c>). Present even when <see cref="Children"/> is null (depth cap reached).</param>
/// <param name="KeyProps">
/// Type-specific hints (small, deterministic, present only for the types we know to look at): <c>TextBlock.Text</c> (visual or logical), <c>TextBox.Text</c>,
/// <c>ContentControl.Content</c> (string content only), <c>Image.Source</c> (URI string), <c>Button.IsDefault</c> / <c>IsCancel</c> (bool string),
/// <c>Panel.Background</c> / <c>Border.Background</c> (brush name or hex).
/// </param>
/// <param name="Children">Recursively-built children per <c>{Scope}</c>; null when the per-node <c>Children</c> list isn't being materialized (depth cap reached at this node, or a leaf with no children). Always paired with a non-zero <see cref="ChildCount"/> for nodes deeper than the cap.</param>
public sealed record TreeNodeDto(
    int NodeId,
    string Type,
    string? Name,
    int ChildCount,
    IReadOnlyDictionary<string, string?> KeyProps,
    IReadOnlyList<TreeNodeDto>? Children);

/// <summary>
/// Reply from the bridge for the <c>xaml_tree</c> MCP tool. <see cref="SnapshotId"/> stamps the registry generation the query was answered
/// against — the same envelope every other read tool carries, so an agent re-running <c>xaml_tree</c> can compare snapshot ids to know
/// the tree moved (and stale node-refs might have been deregistered). <see cref="Truncated"/> is true when the pre-order walk hit
/// <see cref="TreeRequest.MaxNodes"/>; agents raise the cap or scope to a subtree to see more.
/// </summary>
/// <param name="SnapshotId">Monotonic registry-generation counter at the time of the walk; bumped by every <c>open_file</c> / <c>apply_patch</c> / undo / redo we observe (via the document event-log sequence in <c>SnapshotIdResolver</c>).</param>
/// <param name="Roots">Roots in the scope: <c>{Root}</c> or the document root, as a one-element list. The shape stays a list for forward-compat with multi-root queries (every <c>@(Name)</c> instance).</param>
/// <param name="Truncated">True when the pre-order walk was stopped by <see cref="TreeRequest.MaxNodes"/>; callers can lower <c>Depth</c> or scope to a subtree to see the rest.</param>
/// <param name="TotalNodes">Count of nodes actually returned over the bridge (counted in the same pre-order).</param>
public sealed record TreeResult(
    long SnapshotId,
    IReadOnlyList<TreeNodeDto> Roots,
    bool Truncated,
    int TotalNodes);
