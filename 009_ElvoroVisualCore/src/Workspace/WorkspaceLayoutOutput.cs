/*
 * Carries realized layout: item rectangles, scene insets, gap regions, the gap map and heights.
 */
using Elvoro.VisualCore.Geometry;

namespace Elvoro.VisualCore.Workspace;

public sealed record WorkspaceLayoutOutput(
    IReadOnlyDictionary<Guid, Rect> ItemBounds,
    IReadOnlyDictionary<Guid, int> SceneSpaceInsets,
    IReadOnlyList<GapRegion> GapRegions,
    RenderGapMap GapMap,
    int? BackgroundSectionTopPx,
    int TotalHeight);
