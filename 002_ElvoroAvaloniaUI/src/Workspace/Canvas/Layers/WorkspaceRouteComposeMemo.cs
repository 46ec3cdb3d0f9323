using Elvoro.Rendering.Canvas.Composition.Messages;
using Elvoro.Rendering.Workspace.Core;
using Elvoro.VisualCore.Geometry;

namespace Elvoro.AvaloniaUI.Workspace.Canvas.Layers;

/// <summary>
/// Remembers the last connector routing so a layout batch whose connectors, focus bounds,
/// obstacles and lanes are unchanged reuses it instead of routing every connector again. The
/// inputs are copied, since the caller refills the same buffers for each batch.
/// </summary>
internal sealed class WorkspaceRouteComposeMemo
{
    private ConnectorRouteSpec[]? _connectors;
    private KeyValuePair<Guid, Rect>[]? _focusBounds;
    private Rect[]? _obstacles;
    private Rect[]? _laneRects;
    private IReadOnlyList<ConnectorSpec> _composed = Array.Empty<ConnectorSpec>();

    /// <summary>
    /// The routes for these inputs: the remembered ones when every input equals the last call's,
    /// else a fresh <see cref="WorkspaceVisualBuilder.ComposeRoutes"/>.
    /// </summary>
    public IReadOnlyList<ConnectorSpec> ComposeRoutes(
        IReadOnlyList<ConnectorRouteSpec> connectors,
        IReadOnlyDictionary<Guid, Rect> focusBounds,
        IReadOnlyList<Rect> obstacles,
        IReadOnlyList<Rect> laneRects)
    {
        if (_connectors is not null
            && _connectors.SequenceEqual(connectors)
            && _focusBounds!.Length == focusBounds.Count
            && _focusBounds.All(pair => focusBounds.TryGetValue(pair.Key, out var bounds) && bounds == pair.Value)
            && _obstacles!.SequenceEqual(obstacles)
            && _laneRects!.SequenceEqual(laneRects))
        {
            return _composed;
        }

        var composed = WorkspaceVisualBuilder.ComposeRoutes(connectors, focusBounds, obstacles, laneRects);
        _connectors = connectors.ToArray();
        _focusBounds = focusBounds.ToArray();
        _obstacles = obstacles.ToArray();
        _laneRects = laneRects.ToArray();
        _composed = composed;
        return composed;
    }

    /// <summary>Forgets the remembered routing (the workspace was unloaded).</summary>
    public void Reset()
    {
        _connectors = null;
        _focusBounds = null;
        _obstacles = null;
        _laneRects = null;
        _composed = Array.Empty<ConnectorSpec>();
    }
}
