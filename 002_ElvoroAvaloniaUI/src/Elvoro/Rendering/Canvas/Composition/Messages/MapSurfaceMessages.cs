namespace Elvoro.Rendering.Canvas.Composition.Messages;

using System;
using SkiaSharp;
using Elvoro.Rendering.Canvas.Composition.Support;
using Elvoro.VisualCore.Color;
using Elvoro.VisualCore.Map;

/// <summary>
/// View/VM-neutral polygon vertex in map world units (region footprint).
/// </summary>
public readonly record struct MapRegionVertexSpec(double WorldX, double WorldY);

/// <summary>
/// View/VM-neutral marker description in map world units.
/// </summary>
public readonly record struct MarkerSpec(
    double WorldX,
    double WorldY,
    RgbaColor Fill,
    string Label,
    Guid TagId = default,
    SKImage? IdentityImage = null,
    string? Initial = null,
    MapRegionShapeKind? RegionKind = null,
    double RegionWorldSize = 0,
    IReadOnlyList<MapRegionVertexSpec>? RegionVertices = null,
    double RegionTopWorldY = 0,
    bool HasAuthoredIcon = false);

/// <summary>
/// Map hover/selection visual state.
/// </summary>
public sealed record MapInteractionStateMsg(
    Guid? HoveredTagId,
    Guid? SelectedTagId);

/// <summary>
/// Map surface snapshot: image, dimensions, markers, palette.
/// </summary>
public sealed record MapSurfaceSnapshotMsg(
    MapPaletteSnapshot Palette,
    SKImage Image,
    int WorldWidth,
    int WorldHeight,
    IReadOnlyList<MarkerSpec> Markers,
    IReadOnlyList<MapClusterPlateSpec> ClusterPlates,
    IReadOnlyList<MapSubjectSpec> Subjects);

/// <summary>
/// Latest map marker batch in world units.
/// </summary>
public sealed record MapSurfaceBatchMsg(IReadOnlyList<MarkerSpec> Markers);
