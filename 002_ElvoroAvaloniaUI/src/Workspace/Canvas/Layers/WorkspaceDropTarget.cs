/*
 * Immutable records that describe where a dragged focus would land: in a lane, as a branch from a
 * source focus, on the background, or as a general drop target. Each carries an anchor rectangle,
 * and three of them carry a validity flag.
 */
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.VisualCore.Geometry;
using Elvoro.Core.Ids;

namespace Elvoro.AvaloniaUI.Workspace.Canvas.Layers;

internal sealed record FocusPlacementTarget(
    Lane Lane,
    int StartIndex,
    Rect AnchorRect,
    bool IsValid);

internal sealed record FocusBranchPlacementTarget(
    Focus Source,
    int SpawnIndex,
    Rect AnchorRect,
    bool IsValid,
    bool UsesExistingSplit);

internal sealed record BackgroundFocusPlacementTarget(
    int StartIndex,
    LaneId? ExistingLaneId,
    Rect AnchorRect,
    bool IsValid);

/// <summary>
/// With all defaults, ExistingLane is null and IsNewLane is false. Only a non-null
/// NewLaneInsertIndex marks a new lane.
/// </summary>
internal sealed record FocusDropTarget(
    Lane? ExistingLane = null,
    int StartIndex = 0,
    Rect AnchorRect = default,
    int? NewLaneInsertIndex = null,
    int InsertionBarY = 0,
    int PreviewLength = 0)
{
    /// <summary>True when the drop starts a new lane rather than landing in <see cref="ExistingLane"/>.</summary>
    public bool IsNewLane => NewLaneInsertIndex.HasValue;
}
