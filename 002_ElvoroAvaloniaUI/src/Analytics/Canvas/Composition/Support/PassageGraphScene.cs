using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Messages;
using Elvoro.VisualCore.Geometry;

namespace Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Support;

/// <summary>
/// The in-world placement of one drawn node.
/// </summary>
internal readonly record struct PassageGraphNodePlacement(
    int Ordinal,
    Guid SceneId,
    bool IsScene,
    string Detail,
    Rect WorldRect,
    Guid? RelationshipTargetTagId = null);

/// <summary>
/// One compositor envelope: the packet plus its world bounds and the node placements.
/// </summary>
internal sealed record PassageGraphBatchBuild(
    TreeBatchMsg Batch,
    Rect ContentBounds,
    IReadOnlyList<PassageGraphNodePlacement> Nodes);
