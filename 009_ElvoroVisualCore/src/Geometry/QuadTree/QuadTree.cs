namespace Elvoro.VisualCore.Geometry.QuadTree;

/// <summary>
/// Immutable spatial index over items with integer <see cref="Rect"/> bounds. It is built once
/// from a snapshot of the items (the list is copied, so callers may clear and reuse it) and is
/// replaced whole when the items change; an item added or moved later is not seen until the next
/// <see cref="Build"/>. Each item sits in the deepest node whose area holds all of its bounds, so
/// an item that straddles a split stays in the parent and a query never returns it twice.
/// </summary>
public sealed class QuadTree<T>
{
    private readonly Node? _root;

    private QuadTree(Node? root) => _root = root;

    /// <summary>
    /// A tree that holds nothing: every query returns no items. <paramref name="boundsOf"/> is the
    /// selector a built tree of the same items would use; an empty tree never calls it.
    /// </summary>
    public static QuadTree<T> Empty(Func<T, Rect> boundsOf) => new(null);

    /// <summary>
    /// Indexes <paramref name="items"/> by the bounds <paramref name="boundsOf"/> gives each one, read
    /// once here. A node splits into four when it holds more than <paramref name="maxItemsPerNode"/>
    /// items, unless it lies <paramref name="maxDepth"/> levels down or is one cell wide or tall.
    /// </summary>
    public static QuadTree<T> Build(IEnumerable<T> items, Func<T, Rect> boundsOf, int maxDepth, int maxItemsPerNode)
    {
        var entries = items.Select(item => (Item: item, Bounds: boundsOf(item))).ToList();
        if (entries.Count == 0)
            return new(null);
        var root = new Node(entries.Select(e => e.Bounds).Aggregate((a, b) => a.Union(b)));
        foreach (var entry in entries)
            root.Insert(entry, 0, maxDepth, maxItemsPerNode);
        return new(root);
    }

    /// <summary>
    /// Clears <paramref name="buffer"/>, then fills it with every item whose bounds overlap
    /// <paramref name="area"/> (edges inclusive, as in <see cref="Rect.Overlaps"/>), each once.
    /// The order follows the tree, not the order the items were given in.
    /// </summary>
    public void Query(Rect area, List<T> buffer)
    {
        buffer.Clear();
        _root?.Query(area, buffer);
    }

    /// <summary>
    /// The item of type <typeparamref name="TItem"/> whose bounds lie closest to the point (zero
    /// when the bounds hold it), or default when the tree holds none. On a tie the first found wins.
    /// </summary>
    public TItem? FindNearestItem<TItem>(double x, double y) where TItem : T
    {
        TItem? best = default;
        double bestDistance = double.PositiveInfinity;
        _root?.FindNearest(x, y, ref best, ref bestDistance);
        return best;
    }

    /// <summary>Squared distance from the point to the nearest cell of the rect.</summary>
    private static double DistanceSquared(Rect rect, double x, double y)
    {
        double dx = Math.Max(0, Math.Max(rect.Left - x, x - rect.Right));
        double dy = Math.Max(0, Math.Max(rect.Top - y, y - rect.Bottom));
        return dx * dx + dy * dy;
    }

    private sealed class Node(Rect area)
    {
        private readonly List<(T Item, Rect Bounds)> _entries = [];
        private Node[]? _children;

        public void Insert((T Item, Rect Bounds) entry, int depth, int maxDepth, int maxItemsPerNode)
        {
            if (_children?.FirstOrDefault(node => node.Holds(entry.Bounds)) is { } child)
            {
                child.Insert(entry, depth + 1, maxDepth, maxItemsPerNode);
                return;
            }
            _entries.Add(entry);
            if (_children != null || _entries.Count <= maxItemsPerNode || depth >= maxDepth || area.Width < 2 || area.Height < 2)
                return;

            int midX = area.Left + (area.Right - area.Left) / 2;
            int midY = area.Top + (area.Bottom - area.Top) / 2;
            _children =
            [
                new(new Rect(area.Left, area.Top, midX, midY)),
                new(new Rect(midX + 1, area.Top, area.Right, midY)),
                new(new Rect(area.Left, midY + 1, midX, area.Bottom)),
                new(new Rect(midX + 1, midY + 1, area.Right, area.Bottom)),
            ];
            var held = _entries.ToList();
            _entries.Clear();
            foreach (var e in held)
                Insert(e, depth, maxDepth, maxItemsPerNode);
        }

        private bool Holds(Rect bounds) => area.Contains(bounds);

        public void Query(Rect query, List<T> buffer)
        {
            if (!area.Overlaps(query))
                return;
            foreach (var (item, bounds) in _entries)
                if (bounds.Overlaps(query))
                    buffer.Add(item);
            if (_children != null)
                foreach (var child in _children)
                    child.Query(query, buffer);
        }

        public void FindNearest<TItem>(double x, double y, ref TItem? best, ref double bestDistance) where TItem : T
        {
            if (DistanceSquared(area, x, y) >= bestDistance)
                return;
            foreach (var (item, bounds) in _entries)
            {
                if (item is not TItem typed)
                    continue;
                double distance = DistanceSquared(bounds, x, y);
                if (distance < bestDistance)
                {
                    best = typed;
                    bestDistance = distance;
                }
            }
            if (_children != null)
                foreach (var child in _children)
                    child.FindNearest(x, y, ref best, ref bestDistance);
        }
    }
}
