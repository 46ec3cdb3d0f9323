namespace XamlMcp.Protocol;

/// <summary>
/// Parameters for the <c>xamlmcp/search</c> bridge RPC and its MCP <c>xaml_search</c> mirror. Every filter is optional;
/// when multiple are set, they <em>AND</em> together (e.g. <c>type=Button + textContains="Save"</c> returns buttons whose
/// visible text contains <c>"Save"</c>). At least one filter must be set — a sweep with no predicates is rejected by the
/// MCP-side validator with a clear <c>ToolInputException</c>; the bridge re-validates defensively.
/// </summary>
public sealed record SearchRequest
{
    /// <summary>CLR type name (e.g. <c>"Button"</c>, <c>"StackPanel"</c>). Matched against <see cref="TreeNodeDto.Type"/>.</summary>
    public string? Type { get; init; }

    /// <summary>How <see cref="Type"/> is matched against the runtime <c>Type</c>: <c>exact</c> (<c>Button</c>) or <c>substring</c> (default; <c>Button</c> matches <c>"AnimatedButton"</c>, <c>"ButtonBase"</c>, <c>"AppBarButton"</c>, ...).</summary>
    public string TypeMatch { get; init; } = "substring";

    /// <summary><c>Visual.Name</c> (visual scope) or <c>FrameworkElement.Name</c> (logical scope) — defaults to substring match (<c>"save"</c> matches <c>"SaveButton"</c>, <c>"BtnSavePanel"</c>, and <c>"savings"</c>).</summary>
    public string? Name { get; init; }

    /// <summary>Style class membership: an element matches if any of its classes equals this string (case-sensitive on the wire — Avalonia classes are themselves case-sensitive).</summary>
    public string? StyleClass { get; init; }

    /// <summary>Avalonia pseudo-class to test against (without the leading colon, e.g. <c>"pointerover"</c>). Threads through <c>Visual.Pseudo</c> for the visual scope; logical scope ignores it (pseudo-classes are a visual-tree concept).</summary>
    public string? PseudoClass { get; init; }

    /// <summary>Substring match against a "displayed text" projection drawn from <see cref="TreeNodeDto.KeyProps"/> (<c>Text</c> / <c>Content</c> / <c>Header</c>, whichever is present).</summary>
    public string? Text { get; init; }

    /// <summary>Page size (<c>1</c>—<c>500</c>, defaults to <c>50</c>). Mirrors the <c>xaml_tree</c> per-call cap; agents page with <see cref="Offset"/>.</summary>
    public int MaxResults { get; init; } = 50;

    /// <summary>Number of matches to skip in the pre-order walk before populating <see cref="SearchResult.Matches"/>. Pagination cursor for the next page (paired with the same filters).</summary>
    public int Offset { get; init; }
}

/// <summary>
/// Reply from the bridge for the <c>xaml_search</c> MCP tool. Matches are full <see cref="TreeNodeDto"/>s (same shape the
/// canvas tree uses) so a hit is directly selectable via <c>xaml_select</c> and reposition-able via <c>xaml_overlay_*</c>.
/// <see cref="TotalMatches"/> is the count of <em>all</em> predicate matches in the scope; <see cref="Matches"/> is the
/// page (<see cref="SearchRequest.Offset"/> onward, capped at <see cref="SearchRequest.MaxResults"/>).
/// <see cref="Truncated"/> is true when the page is full and there are more matches after it — the agent pages on.
/// </summary>
/// <param name="SnapshotId">Same envelope every read RPC carries (see <see cref="TreeResult.SnapshotId"/>); agents re-run with an updated id to see if a fresh search returns the same hits.</param>
/// <param name="Matches">Hits per <see cref="SearchRequest.Offset"/> &amp; <see cref="SearchRequest.MaxResults"/>, document order (depth-first pre-order walk of the visual or logical tree from the root).</param>
/// <param name="TotalMatches">Total number of nodes that satisfied every predicate in the walked scope (not just those shown).</param>
/// <param name="Offset">Echo of the request offset, surfaced so callers can build the next-page request without re-tracking it.</param>
/// <param name="Truncated">True when <see cref="Matches"/>.Count == <see cref="SearchRequest.MaxResults"/> AND <see cref="TotalMatches"/> &gt; <c>Offset</c> + count; the caller pages on with a higher offset.</param>
public sealed record SearchResult(
    long SnapshotId,
    IReadOnlyList<TreeNodeDto> Matches,
    int TotalMatches,
    int Offset,
    bool Truncated);

/// <summary>
/// Reply from the bridge for the <c>xaml_select("parent")</c> MCP tool — the live ancestors of a node ref, nearest-first
/// (so <c>Ancestors[0]</c> is the immediate parent). Reuses <see cref="TreeNodeDto"/> for each ancestor so an agent can
/// pipe an ancestor's <c>NodeId</c> directly back into <c>xaml_select</c> / <c>xaml_apply_style</c> without translation.
/// Empty (zero-length) when the requested node is the document root; an unknown / deregistered ref throws an
/// <c>invalid-root</c> structured error at the bridge (same contract as <c>TreeRequest.Root</c>).
/// </summary>
public sealed record AncestorsResult(
    long SnapshotId,
    IReadOnlyList<TreeNodeDto> Ancestors);
