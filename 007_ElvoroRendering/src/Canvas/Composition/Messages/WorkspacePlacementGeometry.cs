using Skia = Elvoro.VisualCore.Geometry;
namespace Elvoro.Rendering.Canvas.Composition.Messages;

/// <summary>
/// Footprint, content and the two hit areas for one placement. An all-default value means no
/// geometry was recorded, so OrSingle replaces it with the item's bounds in every region, e.g.
/// bounds (0,0,10,10) yields four identical rects.
/// </summary>
public readonly record struct WorkspacePlacementGeometry(
    Skia.Rect Footprint,
    Skia.Rect Content,
    Skia.Rect HoverHitbox,
    Skia.Rect DropHitbox)
{
    /// <summary>True when no geometry has been recorded for the placement.</summary>
    public bool IsDefault => Footprint == default && Content == default && HoverHitbox == default && DropHitbox == default;

    /// <summary>Single-picture placement: every region collapses onto <paramref name="bounds"/>.</summary>
    public static WorkspacePlacementGeometry Single(Skia.Rect bounds) => new(bounds, bounds, bounds, bounds);

    /// <summary>Geometry with <see cref="IsDefault"/> falling back to a single-picture footprint at <paramref name="bounds"/>.</summary>
    public WorkspacePlacementGeometry OrSingle(Skia.Rect bounds) => IsDefault ? Single(bounds) : this;
}
