using System.Collections.Generic;
using System.Linq;
using Elvoro.AppDomain.Corkboard;
using Elvoro.VisualCore.Geometry;
using Elvoro.VisualCore.Geometry.QuadTree;

namespace Elvoro.AvaloniaUI.Corkboard.ViewModels;

/// <summary>
/// Spatial query structures over the corkboard: a quadtree of snippets (by
/// their world-space bounds) and a quadtree of connections (by the bounds of
/// their node pair), so callers can find what lies in a viewport. Also
/// records each snippet's paint order.
///
/// Rebuilt from the full snippet and connection lists.
/// </summary>
public sealed class CorkboardCanvasState
{
    /// <summary>
    /// Stores each snippet's ZIndex as it was at the last Rebuild. Unknown snippets report 0. It is
    /// not refreshed when a snippet's ZIndex changes until the next Rebuild.
    /// </summary>
    private readonly Dictionary<Snippet, long> _drawOrder = new();

    private QuadTree<Snippet> _snippetTree = QuadTree<Snippet>.Empty(snippet => snippet.Bounds);
    private QuadTree<ConnectionItem> _connectionTree = QuadTree<ConnectionItem>.Empty(item => item.Bounds);

    /// <summary>
    /// Replaces both trees and the draw order from scratch. Snippets and connections added since
    /// the last call are invisible to queries until it runs again.
    /// </summary>
    public void Rebuild(CorkboardManager corkboard)
    {
        IReadOnlyList<Snippet> snippets = corkboard.GetAllSnippets();

        _drawOrder.Clear();
        foreach (Snippet snippet in snippets)
            _drawOrder[snippet] = snippet.ZIndex;

        _snippetTree = QuadTree<Snippet>.Build(snippets, snippet => snippet.Bounds, 16, 8);

        IReadOnlyList<SnippetConnection> connections = corkboard.GetAllConnections();
        var items = new List<ConnectionItem>(connections.Count);
        foreach (SnippetConnection connection in connections)
            items.Add(new ConnectionItem(connection));
        _connectionTree = QuadTree<ConnectionItem>.Build(items, item => item.Bounds, 16, 8);
    }

    /// <summary>
    /// Appends matches to the caller's buffer, letting the caller reuse one list across frames.
    /// Whether the buffer is cleared first depends on QuadTree.Query.
    /// </summary>
    public void QuerySnippets(Rect viewport, List<Snippet> buffer)
        => _snippetTree.Query(viewport, buffer);

    internal void QueryConnections(Rect viewport, List<ConnectionItem> buffer)
        => _connectionTree.Query(viewport, buffer);

    public long DrawOrderOf(Snippet snippet)
        => _drawOrder.GetValueOrDefault(snippet);
}

/// <summary>
/// A corkboard connection plus its world-space bounds, so connections near
/// the view can be found with a quadtree query. The bounds are derived from
/// the bounds of its two endpoint nodes, plus a fixed margin.
/// </summary>
internal sealed class ConnectionItem
{
    /// <summary>
    /// The bounds are fixed at construction. Moving an endpoint does not update them until a
    /// Rebuild creates a new item.
    /// </summary>
    public ConnectionItem(SnippetConnection connection)
    {
        Connection = connection;

        Rect endpoints = connection.From.Bounds
            .Union(connection.To.Bounds);

        // The margin widens the box by 200 on every side. This lets a connection still be found
        // when its drawn path bulges outside the union of its endpoint boxes.
        const double margin = 200.0;
        int padding = (int)System.Math.Ceiling(margin);
        // The last two arguments here are right and bottom edges, computed from the endpoints'
        // Right and Bottom.
        Bounds = new Rect(
            endpoints.Left - padding,
            endpoints.Top - padding,
            endpoints.Right + padding,
            endpoints.Bottom + padding);
    }

    public SnippetConnection Connection { get; }

    public Rect Bounds { get; }
}
