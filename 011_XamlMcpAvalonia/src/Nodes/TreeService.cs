/*
 * Searches and snapshots the live Avalonia object graph into wire DTOs. Each tree or search call
 * begins a fresh snapshot on the node registry, and every node put into a DTO is recorded there to
 * get its reference. GetTree and SnapshotSubtree walk depth-first through WalkSiblings and Walk,
 * which share an emitted counter and a truncated flag by reference, so one node budget covers the
 * whole walk. Search instead gathers every visual-tree match first, then pages the list, recording
 * only the page. GetAncestors records parents into the current snapshot without starting a new
 * one.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using XamlMcp.Protocol;
using XamlMcp.Protocol.JsonRpc;

namespace XamlMcp.Avalonia.Nodes;

/// <summary>
/// Resolves subtrees over the agent-local live object graph and snapshots
/// them into wire DTOs, walking either logical or visual children.
/// </summary>
public sealed class TreeService
{
    private readonly NodeRegistry nodes;
    private readonly IRootsProvider roots;
    private readonly SearchCapabilities _searchCapabilities;

    /// <summary>Host-enforced cap regardless of the platform advertisement.</summary>
    private const int MaxNodesCeiling = 10000;

    public TreeService(NodeRegistry nodes, IRootsProvider roots, SearchCapabilities? searchCapabilities = null)
    {
        this.nodes = nodes;
        this.roots = roots;
        // With no capabilities passed in, both the styleClass and pseudoClass predicates are
        // treated as supported.
        _searchCapabilities = searchCapabilities ?? new SearchCapabilities(true, true);
    }

    /// <summary>
    /// App-wide, paged node search: the flat-list read shape that does
    /// not compete with children for the tree MaxNodes budget or depth cutoff.
    /// </summary>
    public SearchResult Search(SearchRequest request)
    {
        if (request.Type is null && request.Name is null && request.StyleClass is null
            && request.PseudoClass is null && request.Text is null)
        {
            throw new InspectorRpcException(InspectorErrorCode.InvalidQuery,
                "Search requires at least one criterion.");
        }

        // MaxResults of zero passes this check; it yields an empty page while Total still counts
        // every match.
        if (request.MaxResults < 0 || request.Offset < 0)
        {
            throw new InspectorRpcException(InspectorErrorCode.InvalidQuery,
                "MaxResults and Offset must not be negative.");
        }

        // Backend fail-fast: an agent whose framework lacks a search predicate
        // returns a typed error instead of a silent empty result.
        if (request.StyleClass is not null && !_searchCapabilities.StyleClass)
        {
            throw new InspectorRpcException(InspectorErrorCode.UnsupportedCapability,
                "This agent's framework does not support the styleClass search predicate (capability search.styleClass is false).");
        }

        if (request.PseudoClass is not null && !_searchCapabilities.PseudoClass)
        {
            throw new InspectorRpcException(InspectorErrorCode.UnsupportedCapability,
                "This agent's framework does not support the pseudoClass search predicate (capability search.pseudoClass is false).");
        }

        // This switch runs even when Type is null, so an unknown TypeMatch is rejected even for a
        // name-only search. The null-forgiving Type is only dereferenced from IsMatch, which calls
        // the delegate only when Type is set.
        var typeMatches = request.TypeMatch switch
        {
            "exact" => new Func<string, bool>(t => string.Equals(t, request.Type, StringComparison.OrdinalIgnoreCase)),
            "substring" => t => t.Contains(request.Type!, StringComparison.OrdinalIgnoreCase),
            _ => throw new InspectorRpcException(InspectorErrorCode.InvalidQuery,
                $"Unknown type match '{request.TypeMatch}'."),
        };

        // Pseudo classes sit in Classes with a leading colon, so "pointerover" and ":pointerover"
        // both become ":pointerover".
        var pseudoClass = request.PseudoClass is null
            ? null
            : request.PseudoClass.StartsWith(':') ? request.PseudoClass : ":" + request.PseudoClass;

        // Only nodes on the returned page get recorded by BuildFlatDto; matches outside the page
        // get no reference in this snapshot.
        var snapshotId = nodes.BeginSnapshot();
        var matches = new List<AvaloniaObject>();

        foreach (var window in roots.GetRoots())
        {
            CollectMatches(window, request, typeMatches, pseudoClass, matches);
        }

        var total = matches.Count;
        // Clamps the page to what exists. Example: total 7, offset 5, max 10 gives GetRange(5, 2);
        // offset 9 gives GetRange(7, max(0, -2)) = an empty page.
        var page = matches.GetRange(
            Math.Min(request.Offset, total),
            Math.Max(0, Math.Min(request.MaxResults, total - request.Offset)));
        var results = new List<TreeNodeDto>(page.Count);
        foreach (var match in page)
        {
            results.Add(BuildFlatDto(match));
        }

        // Truncated means matches remain past this page: total 7, offset 0, max 5 gives 0 + 5 < 7,
        // true.
        return new SearchResult(snapshotId, results, total, request.Offset,
            Truncated: request.Offset + results.Count < total);
    }

    // No depth cap, no MaxNodes cap: the whole window subtree is walked.
    private void CollectMatches(AvaloniaObject node, SearchRequest request,
        Func<string, bool> typeMatches, string? pseudoClass, List<AvaloniaObject> matches)
    {
        // Pre-order: a node is added before its descendants, and roots are visited in the order
        // GetRoots returns them.
        if (IsMatch(node, request, typeMatches, pseudoClass))
        {
            matches.Add(node);
        }

        foreach (var child in GetChildren(node, isLogical: false))
        {
            CollectMatches(child, request, typeMatches, pseudoClass, matches);
        }
    }

    private static bool IsMatch(AvaloniaObject node, SearchRequest request,
        Func<string, bool> typeMatches, string? pseudoClass)
    {
        // Checks short-circuit in order, so the costlier text extraction runs only for nodes that
        // passed every other criterion.
        if (request.Type is not null && !typeMatches(TypeName(node)))
        {
            return false;
        }

        // Name must match exactly and case-sensitively; a node with no name never matches.
        if (request.Name is not null && !string.Equals(Name(node), request.Name, StringComparison.Ordinal))
        {
            return false;
        }

        if (request.StyleClass is not null && !HasClass(node, request.StyleClass, pseudo: false))
        {
            return false;
        }

        if (pseudoClass is not null && !HasClass(node, pseudoClass, pseudo: true))
        {
            return false;
        }

        if (request.Text is not null)
        {
            var text = NodeText.Extract(node);
            // Text matching is a case-insensitive substring test; nodes with no extractable text
            // never match.
            if (text is null || text.IndexOf(request.Text, StringComparison.OrdinalIgnoreCase) < 0)
            {
                return false;
            }
        }

        return true;
    }

    private static bool HasClass(AvaloniaObject node, string value, bool pseudo)
    {
        if (node is not StyledElement element)
        {
            return false;
        }

        foreach (var cls in element.Classes)
        {
            // The pseudo flag keeps the two kinds apart: a styleClass search for ":pointerover"
            // never matches, since plain classes must not start with a colon.
            if (cls.StartsWith(':') == pseudo && string.Equals(cls, value, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    // No children materialized: ChildCount on a flat search hit is the visual child count.
    private TreeNodeDto BuildFlatDto(AvaloniaObject node)
    {
        // The flat DTO carries a null children list while still reporting the real visual child
        // count.
        var ref_ = nodes.Record(node);
        var childCount = GetChildren(node, isLogical: false).Count;

        return new TreeNodeDto(ref_, TypeName(node), Name(node), childCount, KeyProps(node), null);
    }

    public TreeResult GetTree(TreeRequest request)
    {
        // The resulting flag is true for the logical tree and false for the visual tree.
        var scope = request.Scope switch
        {
            "visual" => false,
            "logical" => true,
            _ => throw new InspectorRpcException(InspectorErrorCode.InvalidQuery,
                $"Unknown tree scope '{request.Scope}'."),
        };

        if (request.MaxNodes <= 0)
        {
            throw new InspectorRpcException(InspectorErrorCode.InvalidQuery,
                "MaxNodes must be positive.");
        }

        // Depth is optional; when omitted, 24 is used. Depth 0 returns only the starting nodes,
        // with ChildCount set but no child DTOs.
        if (request.Depth is < 0 or > 24)
        {
            throw new InspectorRpcException(InspectorErrorCode.InvalidQuery,
                "Depth must be between 0 and 24.");
        }

        // A request for 50000 nodes is clamped to 10000.
        var maxNodes = Math.Min(request.MaxNodes, MaxNodesCeiling);

        // The root reference is resolved before BeginSnapshot, so it is looked up in the registry
        // as it stands before the new snapshot begins.
        IReadOnlyList<AvaloniaObject> startSiblings = ResolveRoots(request.Root);

        var snapshotId = nodes.BeginSnapshot();
        var emitted = 0;
        var truncated = false;
        // WalkSiblings returns null when nothing was walked, such as when there are no roots, so
        // this falls back to an empty list.
        var tree = WalkSiblings(startSiblings, scope, request.Depth ?? 24,
            maxNodes, ref emitted, ref truncated) ?? (IReadOnlyList<TreeNodeDto>)Array.Empty<TreeNodeDto>();

        return new TreeResult(snapshotId, tree, Truncated: truncated, TotalNodes: emitted);
    }

    /// <summary>Snapshots the visual subtree under a single object.</summary>
    public TreeResult SnapshotSubtree(AvaloniaObject root, int maxNodes = 500)
    {
        var snapshotId = nodes.BeginSnapshot();
        var emitted = 0;
        var truncated = false;
        // Always walks the visual tree to depth 24, with the caller's budget still capped at the
        // ceiling.
        var tree = WalkSiblings(new[] { root }, isLogical: false,
            24, Math.Min(maxNodes, MaxNodesCeiling),
            ref emitted, ref truncated) ?? (IReadOnlyList<TreeNodeDto>)Array.Empty<TreeNodeDto>();
        return new TreeResult(snapshotId, tree, Truncated: truncated, TotalNodes: emitted);
    }

    private IReadOnlyList<AvaloniaObject> ResolveRoots(NodeRef? root)
        => root is { } rootRef
            ? new[] { nodes.Resolve(rootRef) }
            : roots.GetRoots();

    // Walks siblings in order until the node budget is spent; null when none were walked.
    private List<TreeNodeDto>? WalkSiblings(
        IReadOnlyList<AvaloniaObject> siblings, bool isLogical, int? depth,
        int maxNodes, ref int emitted, ref bool truncated)
    {
        List<TreeNodeDto>? result = null;
        foreach (var node in siblings)
        {
            // The budget is checked before each sibling and shared through recursion. With
            // maxNodes 3, the root and two children are emitted, and the third child sets
            // truncated and stops the loop.
            if (emitted >= maxNodes)
            {
                truncated = true;
                break;
            }

            // Lazy allocation lets null signal that no sibling fit the budget; the parent then
            // carries null children while its ChildCount stays nonzero.
            result ??= new List<TreeNodeDto>(siblings.Count);
            result.Add(Walk(node, isLogical, depth, maxNodes, ref emitted, ref truncated));
        }

        return result;
    }

    /// <returns>The visual ancestor chain above a node, nearest parent first.
    /// The enclosing window, when the node is inside one, is the final
    /// element.</returns>
    public AncestorsResult GetAncestors(NodeRef nodeRef)
    {
        var node = nodes.Resolve(nodeRef);
        var chain = new List<TreeNodeDto>();

        // Each step adds the parent of current. For a Button in a Panel in a Window: the Button
        // adds the Panel, the Panel adds the Window, and the Window, a TopLevel, stops the loop. A
        // non-Visual node yields an empty chain.
        for (var current = node as Visual; current is not null; current = current.GetVisualParent())
        {
            // The window terminates the chain.
            if (current is TopLevel)
            {
                break;
            }

            var parent = current.GetVisualParent();
            if (parent is null)
            {
                break;
            }

            chain.Add(BuildFlatDto(parent));
        }

        // Uses the current snapshot id rather than beginning a new one, so the recorded parents
        // join the existing snapshot.
        return new AncestorsResult(nodes.CurrentSnapshotId, chain);
    }

    private TreeNodeDto Walk(
        AvaloniaObject node, bool isLogical, int? depth, int maxNodes,
        ref int emitted, ref bool truncated)
    {
        var ref_ = nodes.Record(node);
        // The count rises before the children are walked, so a node uses up budget even when none
        // of its children fit.
        emitted++;

        var children = GetChildren(node, isLogical);
        IReadOnlyList<TreeNodeDto>? childDtos = null;
        // A null depth would mean unlimited, since it is not 0 and stays null when passed down;
        // the public callers always supply a number.
        if (children.Count > 0 && depth is not 0)
        {
            childDtos = WalkSiblings(children, isLogical, depth is { } d ? d - 1 : null,
                maxNodes, ref emitted, ref truncated);
        }

        // ChildCount is the full child count, even when childDtos is null or cut short by the
        // budget.
        return new TreeNodeDto(ref_, TypeName(node), Name(node), children.Count, KeyProps(node), childDtos);
    }

    // Logical children when asked for, visual children otherwise.
    private static IReadOnlyList<AvaloniaObject> GetChildren(AvaloniaObject node, bool isLogical)
    {
        if (isLogical)
        {
            if (node is not ILogical logical)
            {
                return Array.Empty<AvaloniaObject>();
            }

            var logicalChildren = (IEnumerable<ILogical>)logical.LogicalChildren;
            List<AvaloniaObject>? result = null;
            // Logical children that are not AvaloniaObject instances are skipped, so the list can
            // be shorter than LogicalChildren.
            foreach (var child in logicalChildren)
            {
                if (child is AvaloniaObject childObject)
                {
                    (result ??= new List<AvaloniaObject>()).Add(childObject);
                }
            }

            return (IReadOnlyList<AvaloniaObject>?)result ?? Array.Empty<AvaloniaObject>();
        }

        if (node is not Visual visual)
        {
            return Array.Empty<AvaloniaObject>();
        }

        var visualChildren = visual.GetVisualChildren();
        // Reuses the visual children collection directly when it already implements the read-only
        // list interface, and copies it otherwise.
        return visualChildren as IReadOnlyList<AvaloniaObject> ?? visualChildren.ToList();
    }

    private static string TypeName(AvaloniaObject node) => node.GetType().Name;

    private static string? Name(AvaloniaObject node) => (node as StyledElement)?.Name;

    private static IReadOnlyDictionary<string, string>? KeyProps(AvaloniaObject node)
    {
        Dictionary<string, string>? props = null;

        // Only hidden nodes get an isVisible entry; visible nodes leave it out.
        if (node is Visual { IsVisible: false })
        {
            (props ??= new Dictionary<string, string>())["isVisible"] = "false";
        }

        // The classes entry is space-joined and includes any colon-prefixed pseudo classes held in
        // Classes.
        if (node is StyledElement { Classes.Count: > 0 } element)
        {
            (props ??= new Dictionary<string, string>())["classes"] =
                string.Join(' ', element.Classes);
        }

        // Empty or missing text adds no entry; a node with no hidden flag, classes or text gets
        // null instead of an empty dictionary.
        if (NodeText.Extract(node) is { Length: > 0 } text)
        {
            (props ??= new Dictionary<string, string>())["text"] = NodeText.Truncate(text);
        }

        return props;
    }
}
