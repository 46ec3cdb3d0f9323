/*
 * Immutable record pairing a position and region shape with its map image's world dimensions.
 */
namespace Elvoro.VisualCore.Map;

using Elvoro.VisualCore.Geometry;
using System;

public sealed record MapContainmentPoint(
    Guid MapImageId,
    Guid LocationTagId,
    PointD Position,
    MapRegionShape Region,
    double ImageWorldWidth,
    double ImageWorldHeight);
