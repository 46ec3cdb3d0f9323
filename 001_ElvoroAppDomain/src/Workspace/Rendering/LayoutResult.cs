using Elvoro.Core.Support.BaseClasses;
using Elvoro.VisualCore.Geometry;
using Elvoro.VisualCore.Geometry.QuadTree;
using Elvoro.VisualCore.Workspace;

namespace Elvoro.AppDomain.Workspace.Rendering;

/// <summary>Result of the layout pipeline (<c>Nodes</c> slot): target bounds, QuadTree, gap regions, gap map, and renderer cull geometry.</summary>
/// <param name="targetBounds">Global renderer target bounds keyed by entity id.</param>
/// <param name="quadTree">Overview/hit-test QuadTree reservation graph.</param>
/// <param name="gapRegions">Gap regions produced by the layout.</param>
/// <param name="gapMap">Gap-banded layout metadata and depth-gap renderer culling.</param>
/// <param name="backgroundSectionTopPx">Optional top offset, in pixels, of the background section.</param>
public sealed class LayoutResult(
    IReadOnlyDictionary<Guid, Rect> targetBounds,
    QuadTree<GridIdentity> quadTree,
    IReadOnlyList<GapRegion> gapRegions,
    RenderGapMap gapMap,
    int? backgroundSectionTopPx = null)
{
    /// <summary>Global renderer target bounds keyed by Focus/TextFragment id.</summary>
    public IReadOnlyDictionary<Guid, Rect> TargetBounds { get; } = targetBounds;

    /// <summary>Overview and hit-testing QuadTree.</summary>
    public QuadTree<GridIdentity> QuadTree { get; } = quadTree;

    /// <summary>Gap regions produced by the layout.</summary>
    public IReadOnlyList<GapRegion> GapRegions { get; } = gapRegions;

    /// <summary>Gap-banded layout metadata and depth-gap renderer culling.</summary>
    public RenderGapMap GapMap { get; } = gapMap;

    /// <summary>Optional top offset, in pixels, of the background section.</summary>
    public int? BackgroundSectionTopPx { get; } = backgroundSectionTopPx;
}
