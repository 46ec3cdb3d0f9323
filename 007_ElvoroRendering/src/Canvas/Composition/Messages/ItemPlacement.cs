using VisualGeometry = Elvoro.VisualCore.Geometry;
using SkiaSharp;
using Elvoro.VisualCore.Color;

namespace Elvoro.Rendering.Canvas.Composition.Messages;

/// <summary>
/// A picture positioned on the shared workspace canvas.
/// <see cref="Bounds"/> is the item's reported logical bounds.
/// </summary>
public readonly record struct ItemPlacement(
    Guid Id,
    WorkspacePictureRole Kind,
    VisualGeometry.Rect Bounds,
    SKPicture? Picture,
    int Version,
    IReadOnlyList<SceneSlice>? Slices = null,
    SKPicture? Text = null,
    SKPicture? SummaryText = null,
    WorkspacePlacementGeometry Geometry = default,
    RgbaColor? Outline = null);
